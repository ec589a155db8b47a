/*
 * Holds the shared locks and file paths of the dialog handler: one in-process lock each for answer
 * profiles and snapshots, a named mutex in the session-local namespace that orders snapshot file
 * access across processes, and the three JSON file paths in the module directory.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Settings;
using System.IO;
using System.Threading;
using ScreenCapture = telretia.Core.ScreenCapture;

namespace telretia.Modules.DialogHandler
{
    internal static partial class DialogHandler
    {
        private static readonly object DialogAnswerOverrideLock = new();
        private static readonly string DialogAnswerProfilesFilePath = Path.Combine(Globals.ModuleDirectory_DialogHandler, "DialogAnswerProfiles.json");
        private static readonly string LegacyDialogAnswerOverrideFilePath = Path.Combine(Globals.ModuleDirectory_DialogHandler, "DialogAnswerOverrides.json");
        private static readonly object DialogSnapshotLock = new();
        private static readonly Mutex DialogSnapshotFileMutex = new(false, @"Local\telretia.DialogHandler.DialogSnapshots");
        private static readonly string DialogSnapshotFilePath = Path.Combine(Globals.ModuleDirectory_DialogHandler, "DialogSnapshots.json");
    }
}

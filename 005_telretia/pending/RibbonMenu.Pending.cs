/*
 * TEMPORARY build placeholder, not part of the program: the members of RibbonMenu that code outside
 * the ribbon calls, so the core compiles while the real RibbonMenu*.cs files are still out of the
 * build (they name module command classes that are not built yet). When RibbonMenu*.cs join the
 * build, delete this file and its Compile line in telretia.csproj (ItemGroup "Core").
 */
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.UI.Ribbon
{
    internal static partial class RibbonMenu
    {
        public static void Initialize(UIControlledApplication application)
        {
            Logger.Write("The ribbon is not part of this build yet.", LogLevel.Warning);
        }

        public static void UpdateRibbonState() { }

        internal static void Shutdown(UIControlledApplication application, bool applicationShutdown) { }

        internal static RibbonPanel AddSOLRONIXPanel(UIControlledApplication application) => null;

        internal static RibbonPanel AddPersonalDynamoPanel(RibbonPanel original, string name) => null;
    }
}

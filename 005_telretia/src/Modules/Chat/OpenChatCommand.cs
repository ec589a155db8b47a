/*
 * Handles the ribbon command by asking ModelessWindowManager to show the chat window, which it
 * closes at add-in shutdown.
 */
using telretia.Modules.Chat.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.Chat
{
    /// <summary>Command entry point that opens one native chat window per Revit session.</summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenChatCommand : IExternalCommand
    {
        /// <summary>Opens or focuses the local chat bridge.</summary>
        /// <param name="commandData">Revit command context.</param>
        /// <param name="message">Error text returned to Revit.</param>
        /// <param name="elements">Currently unused command element set.</param>
        /// <returns>Succeeded when the window opens or Cancelled when already running.</returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The operation slot is held for the whole call and released by the using block; a
            // null slot means none was granted, and the command ends as Cancelled without opening
            // anything.
            using (var slot = TelretiaRuntime.EnterOperation())
            {
                if (slot == null) return Result.Cancelled;
                // When chat is disabled the command also ends as Cancelled, not Failed.
                if (!ChatRevitContext.IsEnabled) return Result.Cancelled;
                try
                {
                    // The journal file name is read here while the command context is at hand, so
                    // the window factory captures only the string.
                    string journalPath = commandData.Application.Application.RecordingJournalFilename;
                    ModelessWindowManager.Show(
                        () => new ChatWindow(journalPath),
                        ModelessWindowCloseTrigger.AddinShutdown);
                    return Result.Succeeded;
                }
                catch (System.OperationCanceledException) { return Result.Cancelled; }
                catch (System.Exception exception)
                {
                    // Any other failure is logged with its exception, and a localized text goes
                    // back to Revit through message with Failed.
                    Logger.Write("The chat window could not be opened.", LogLevel.Error);
                    Logger.Write(exception, LogLevel.Error);
                    message = StringTranslationExtensions.Translate("Chat_OpenFailed");
                    return Result.Failed;
                }
            }
        }
    }
}

/*
 * Opens the visibility diagnosis window for the elements selected in the active project view. The
 * command first checks that an add-in operation can start and that the document is a project. The
 * view must be a non-template schedule or one of the listed plan, section, elevation, 3D or detail
 * types, and something must be selected. Each refusal shows a warning toast and returns Cancelled.
 * The window goes to ModelessWindowManager, which is asked to close it when the document changes
 * or closes, or the add-in shuts down.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Notifications;
using telretia.Modules.DudeWheresMyElement.Windows;
using System;
using System.Linq;
using System.Windows.Interop;

namespace telretia.Modules.DudeWheresMyElement
{
    /// <summary>
    /// ReadOnly mode: the command only reads the view and selection and never opens a transaction.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class DiagnoseVisibilityCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            using (IDisposable operation = TelretiaRuntime.EnterOperation())
            {
                // A null handle ends the command as cancelled; otherwise the using block disposes
                // the handle on every return path, including the catch.
                if (operation == null) return Result.Cancelled;

                try
                {
                    UIApplication application = commandData.Application;
                    UIDocument uidoc = application.ActiveUIDocument;
                    if (uidoc == null || uidoc.Document.IsFamilyDocument)
                        return Result.Cancelled;

                    View view = uidoc.ActiveView;
                    if (view.IsTemplate ||
                        (!(view is ViewSchedule) &&
                            view.ViewType != ViewType.FloorPlan &&
                            view.ViewType != ViewType.CeilingPlan &&
                            view.ViewType != ViewType.EngineeringPlan &&
                            view.ViewType != ViewType.Section &&
                            view.ViewType != ViewType.Elevation &&
                            view.ViewType != ViewType.ThreeD &&
                            view.ViewType != ViewType.Detail))
                    {
                        ToastService.Show(i18n.GetString("Dude_Title"), i18n.GetString("Dude_UnsupportedView"), 6, ToastKind.Warning);
                        return Result.Cancelled;
                    }

                    // The selection is copied into an array now, so the window gets this set even
                    // if the selection changes afterwards.
                    ElementId[] ids = uidoc.Selection.GetElementIds().ToArray();
                    if (ids.Length == 0)
                    {
                        ToastService.Show(i18n.GetString("Dude_Title"), i18n.GetString("Dude_SelectFirst"), 6, ToastKind.Warning);
                        return Result.Cancelled;
                    }

                    bool opened = ModelessWindowManager.Show(
                        () =>
                        {
                            VisibilityDiagnosticWindow window =
                                new VisibilityDiagnosticWindow(application, ids);
                            // Making the host's main window the owner keeps the diagnosis window
                            // above it.
                            new WindowInteropHelper(window).Owner =
                                application.MainWindowHandle;
                            return window;
                        },
                        ModelessWindowCloseTrigger.DocumentChanged |
                        ModelessWindowCloseTrigger.DocumentClosing |
                        ModelessWindowCloseTrigger.AddinShutdown,
                        uidoc.Document);

                    // Cancelled here means the manager did not open the window.
                    return opened ? Result.Succeeded : Result.Cancelled;
                }
                catch (Exception ex)
                {
                    Logger.Write("Visibility diagnosis could not be opened.", LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    // The exception is only logged; the host receives the localized text through
                    // message.
                    message = i18n.GetString("Dude_OpenFailed");
                    return Result.Failed;
                }
            }
        }
    }
}

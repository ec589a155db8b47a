/*
 * Collects a personal tool's inputs and runs the tool in the host's API context through an
 * external event. Run checks the editor's values, stores them in _submittedValues, sets _pending
 * and raises the event; RunHandler.Execute later reads that same state, runs the tool and closes
 * the window, or re-enables Run when an input-validation error comes back. While _pending is set,
 * repeat runs and closing through Cancel or Escape are blocked. Closing clears the open flag and
 * disposes the event and the selection controller.
 */
using Autodesk.Revit.UI;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telretia.Modules.DynamoVault.Windows {
	public partial class PersonalToolInputsWindow : Window {
		private readonly PersonalTool _tool;
		private readonly string _graph;
		private readonly PersonalToolInputEditor _editor;
		private List<DynamoInputDescriptor>? _submittedValues;
		private readonly RunHandler _handler;
		private readonly ExternalEvent _event;
		private bool _pending;
		private readonly DynamoInputSelectionController _selectionController;

		internal PersonalToolInputsWindow(PersonalTool tool, string graph, List<DynamoInputDescriptor> values) {
			InitializeComponent();
			telretia.UI.StaticWindowHelpers.SetRevitAsOwner(this);
			telretia.UI.StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.90);
			// Multi-line names become one line, e.g. "Wall\r\nTool" gives the title "Wall Tool".
			Title = string.Join(" ", tool.Name
				.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
			_tool = tool;
			_graph = graph;
			_handler = new RunHandler(this);
			_event = ExternalEvent.Create(_handler);
			// The open flag is set on Loaded and cleared again in the Closed handler below.
			Loaded += (_, _) => PersonalDynamoCommand.InputsOpen = true;
			_selectionController = new DynamoInputSelectionController(this, ex =>
				PersonalDynamoCommand.ShowFailure(ex, null));
			_editor = new PersonalToolInputEditor(this, Fields, graph, values) {
				Selections = _selectionController,
				RequireSelections = true,
			};
			Closed += (_, _) => {
				PersonalDynamoCommand.InputsOpen = false;
				_event.Dispose();
				_selectionController.Dispose();
			};
			PreviewKeyDown += (_, e) => {
				if (e.Key == Key.Escape && !_pending) {
					e.Handled = true;
					Close();
				}
			};
		}

		private void Reset_Click(object sender, RoutedEventArgs e) {
			_editor.Reset();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e) {
			if (!_pending) Close();
		}

		private void Run_Click(object sender, RoutedEventArgs e) {
			if (_pending) return;
			// When the values fail validation, _pending stays unset so the user can correct the
			// fields and press Run again.
			if (!_editor.TryGetValues(out _submittedValues)) return;
			_pending = true;
			RunButton.IsEnabled = false;
			try {
				// On acceptance, _pending stays true and Run stays disabled until Execute handles
				// the request; only a refused raise or an exception falls through to re-enable
				// Run.
				if (_event.Raise() == ExternalEventRequest.Accepted) return;
				StatusText.Text = i18n.GetString("DynamoVault.Tools.Busy");
			} catch (Exception ex) {
				PersonalDynamoCommand.ShowFailure(ex, null);
				StatusText.Text = i18n.GetString("DynamoVault.Tools.Failed");
			}
			_pending = false;
			RunButton.IsEnabled = true;
			StatusText.Visibility = Visibility.Visible;
		}

		private sealed class RunHandler : IExternalEventHandler {
			private readonly PersonalToolInputsWindow _window;

			internal RunHandler(PersonalToolInputsWindow window) {
				_window = window;
			}

			public string GetName() {
				return "DynamoVault personal tool execution";
			}

			public void Execute(UIApplication application) {
				// The event can fire after the window has closed or the request was cleared, so
				// such calls do nothing.
				if (!_window.IsVisible || !_window._pending) return;
				using (var operation = telretia.Core.TelretiaRuntime.EnterOperation()) {
					// When no operation is obtained, the window closes without running the tool.
					if (operation == null) {
						_window.Close();
						return;
					}
					try {
						PersonalDynamoCommand.Run(application, _window._tool, _window._graph,
							_window._submittedValues!);
						_window.Close();
					} catch (Exception ex) {
						// Only exceptions keyed under "DynamoVault.Input." keep the window open
						// with the message shown; any other failure is reported and closes the
						// window.
						if (ex is PersonalToolException input &&
							input.Key.StartsWith("DynamoVault.Input.", StringComparison.Ordinal)) {
							telretia.Core.Logger.Write(
								"Personal Dynamo tool input validation rejected. Reason: " + input.Key,
								telretia.Core.LogLevel.Warning);
							_window._pending = false;
							_window.RunButton.IsEnabled = true;
							_window.StatusText.Text = input.Message;
							_window.StatusText.Visibility = Visibility.Visible;
							return;
						}
						PersonalDynamoCommand.ShowFailure(ex, null);
						_window.Close();
					}
				}
			}
		}
	}
}

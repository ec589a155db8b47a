/*
 * Reads a dialog window through UI Automation into a snapshot of its title, text parts, buttons
 * and raw element list, and presses one of its buttons either by automation id or by caption.
 * Inspect starts from the window handle, reads the title and modality, then hands one shared
 * DialogWindowObservation to Visit, which walks the raw tree depth-first and fills it; ReadText
 * supplies text for text-box elements. The two invoke methods each resolve the handle again,
 * search the descendants, and press only an enabled element that supports InvokePattern, returning
 * false when the window or a usable button is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace telretia.Modules.DialogHandler
{
    /// <summary>
    /// Result of Inspect; every string starts empty rather than null, so callers can join or
    /// compare texts without null checks, and IsModal stays null when modality could not be read.
    /// </summary>
    internal sealed class DialogWindowObservation
    {
        internal bool IsTaskDialog { get; set; }
        internal bool? IsModal { get; set; }
        internal string Title { get; set; } = string.Empty;
        internal string MainInstruction { get; set; } = string.Empty;
        internal string MainContent { get; set; } = string.Empty;
        internal string ExpandedContent { get; set; } = string.Empty;
        internal string FooterText { get; set; } = string.Empty;
        internal List<DialogWindowButton> Buttons { get; } = new List<DialogWindowButton>();
        /// <summary>
        /// One anonymous record per visited element with depth, id, name, help text, type, class
        /// and state; its count is also the 256-element cap that Visit checks.
        /// </summary>
        internal List<object> Elements { get; } = new List<object>();

        /// <summary>
        /// Joins instruction and content with one space and skips blank parts, so "Save changes?"
        /// with empty content gives "Save changes?", and two blank parts give an empty string.
        /// </summary>
        internal string Message
        {
            get
            {
                return string.Join(" ", new[] { MainInstruction, MainContent }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }
    }

    /// <summary>
    /// Visit lists a button only when AutomationId or Caption is non-blank, so at most one of the
    /// two can be empty.
    /// </summary>
    internal sealed class DialogWindowButton
    {
        internal string AutomationId { get; set; } = string.Empty;
        internal string Caption { get; set; } = string.Empty;
        internal string SupportingText { get; set; } = string.Empty;
        internal bool IsEnabled { get; set; }
        internal bool HasKeyboardFocus { get; set; }
    }

    internal static class DialogWindowProbe
    {
        /// <summary>
        /// Builds an automation id from a numeric answer and presses that control; returns true
        /// only if the control exists, is enabled and supports InvokePattern.
        /// </summary>
        internal static bool TryInvokeButton(IntPtr windowHandle, int answerValue)
        {
            var window = AutomationElement.FromHandle(windowHandle);
            if (window == null)
            {
                return false;
            }

            // Values 1001 through 1004 address command links and all other values address command
            // buttons: 1002 gives "CommandLink_1002", while 6 gives "CommandButton_6".
            var automationId = answerValue >= 1001 && answerValue <= 1004
                ? "CommandLink_" + answerValue
                : "CommandButton_" + answerValue;
            // Only the first descendant carrying that id is considered.
            var button = window.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
            if (button == null
                || !button.Current.IsEnabled
                || !button.TryGetCurrentPattern(InvokePattern.Pattern, out var patternObject))
            {
                return false;
            }

            ((InvokePattern)patternObject).Invoke();
            return true;
        }

        /// <summary>
        /// Presses a button by its visible caption when buttonText is given; otherwise it uses the
        /// automation id stored in the answer snapshot.
        /// </summary>
        internal static bool TryInvokeObservedButton(
            IntPtr windowHandle,
            DialogAnswerSnapshot answer,
            string buttonText)
        {
            var window = AutomationElement.FromHandle(windowHandle);
            if (window == null)
            {
                return false;
            }

            // With no caption, a missing answer or DialogAnswerId.None leaves nothing to match, so
            // the method returns before searching.
            var hasCallbackText = !string.IsNullOrWhiteSpace(buttonText);
            if (!hasCallbackText
                && (answer == null || answer.AnswerId == DialogAnswerId.None))
            {
                return false;
            }

            var condition = new PropertyCondition(
                AutomationElement.ControlTypeProperty,
                ControlType.Button);
            var buttons = window.FindAll(TreeScope.Descendants, condition);
            var matches = new List<AutomationElement>();

            // Disabled and offscreen buttons are skipped, so hidden controls never count as
            // matches.
            foreach (AutomationElement candidate in buttons)
            {
                if (!candidate.Current.IsEnabled || candidate.Current.IsOffscreen)
                {
                    continue;
                }

                var candidateId = candidate.Current.AutomationId ?? string.Empty;
                var candidateText = candidate.Current.Name ?? string.Empty;
                // Captions are compared after trimming and are case-sensitive. In the id branch,
                // answer is non-null because of the earlier check, and an empty stored id matches
                // nothing.
                var matchesCallback = hasCallbackText
                    ? string.Equals(
                        candidateText.Trim(),
                        buttonText.Trim(),
                        StringComparison.Ordinal)
                    : string.Equals(
                            candidateId,
                            answer.AutomationId,
                            StringComparison.Ordinal)
                        && !string.IsNullOrEmpty(answer.AutomationId);
                if (matchesCallback)
                {
                    matches.Add(candidate);
                }
            }

            // Zero matches and several matches both fail: two enabled "OK" buttons press nothing.
            if (matches.Count != 1
                || !matches[0].TryGetCurrentPattern(InvokePattern.Pattern, out var patternObject))
            {
                return false;
            }

            ((InvokePattern)patternObject).Invoke();
            return true;
        }

        /// <summary>
        /// A handle with no automation element yields an empty observation with IsModal null.
        /// </summary>
        internal static DialogWindowObservation Inspect(IntPtr windowHandle)
        {
            var result = new DialogWindowObservation();
            var root = AutomationElement.FromHandle(windowHandle);
            if (root == null)
            {
                return result;
            }

            result.Title = root.Current.Name ?? string.Empty;
            // Modality is optional. If the window has no WindowPattern or fails while being read,
            // IsModal stays null and the walk still runs.
            try
            {
                if (root.TryGetCurrentPattern(WindowPattern.Pattern, out var patternObject))
                {
                    var pattern = (WindowPattern)patternObject;
                    result.IsModal = pattern.Current.IsModal;
                }
            }
            catch (ElementNotAvailableException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (COMException)
            {
            }

            Visit(root, 0, result);
            return result;
        }

        /// <summary>
        /// Records each visible element and recognises text parts and buttons by automation id or
        /// control type. It stops below depth 8 and once 256 elements are recorded.
        /// </summary>
        private static void Visit(
            AutomationElement element,
            int depth,
            DialogWindowObservation result)
        {
            if (element == null || depth > 8 || result.Elements.Count >= 256)
            {
                return;
            }

            // An element that disappears while being read is caught here. This ends the walk of
            // this element and its remaining children but keeps everything already recorded.
            try
            {
                var current = element.Current;
                var automationId = current.AutomationId ?? string.Empty;
                var name = current.Name ?? string.Empty;
                var controlType = current.ControlType.ProgrammaticName;

                // Offscreen elements and windows nested below the root are skipped together with
                // their whole subtree, so text from child windows is not mixed into this dialog.
                if (current.IsOffscreen
                    || (depth > 0
                        && current.ControlType == ControlType.Window))
                {
                    return;
                }

                result.Elements.Add(new
                {
                    depth = depth,
                    id = automationId,
                    name = name,
                    helpText = current.HelpText,
                    type = controlType,
                    className = current.ClassName,
                    IsEnabled = current.IsEnabled,
                    IsOffscreen = current.IsOffscreen
                });

                // Any element of class TaskDialog marks the observation, not only the root.
                if (string.Equals(current.ClassName, "TaskDialog", StringComparison.Ordinal))
                {
                    result.IsTaskDialog = true;
                }

                // Each text part comes from a label's Name or, for the TextBox ids, from ReadText.
                // A later match for the same part overwrites an earlier one.
                if (automationId == "MainInstruction")
                {
                    result.MainInstruction = name;
                }
                else if (automationId == "MainInstructionTextBox")
                {
                    result.MainInstruction = ReadText(element);
                }
                else if (automationId == "ContentText")
                {
                    result.MainContent = name;
                }
                else if (automationId == "MainContentTextBox")
                {
                    result.MainContent = ReadText(element);
                }
                else if (automationId == "ExpandedContent")
                {
                    result.ExpandedContent = name;
                }
                else if (automationId == "FootnoteText")
                {
                    result.FooterText = name;
                }
                else if (current.ControlType == ControlType.Button
                    || automationId.StartsWith("CommandButton_", StringComparison.Ordinal)
                    || automationId.StartsWith("CommandLink_", StringComparison.Ordinal))
                {
                    // Elements with neither an id nor a caption give nothing to match, so they are
                    // not listed.
                    if (!string.IsNullOrWhiteSpace(automationId) || !string.IsNullOrWhiteSpace(name))
                    {
                        result.Buttons.Add(new DialogWindowButton
                        {
                            AutomationId = automationId,
                            Caption = name,
                            SupportingText = current.HelpText ?? string.Empty,
                            IsEnabled = current.IsEnabled,
                            HasKeyboardFocus = current.HasKeyboardFocus
                        });
                    }
                }

                // At depth 8 the element itself is recorded, but its children are not fetched.
                if (depth == 8)
                {
                    return;
                }

                var walker = TreeWalker.RawViewWalker;
                var child = walker.GetFirstChild(element);
                // The cap is checked between siblings too, so a wide tree stops as soon as 256
                // elements are recorded.
                while (child != null && result.Elements.Count < 256)
                {
                    Visit(child, depth + 1, result);
                    child = walker.GetNextSibling(child);
                }
            }
            catch (ElementNotAvailableException)
            {
            }
        }

        /// <summary>
        /// Prefers ValuePattern, then the full document text from TextPattern, where -1 means no
        /// length limit. Returns empty if neither pattern exists or the element fails while being
        /// read.
        /// </summary>
        private static string ReadText(AutomationElement element)
        {
            try
            {
                if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var valueObject))
                {
                    var pattern = (ValuePattern)valueObject;
                    return pattern.Current.Value ?? string.Empty;
                }

                if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textObject))
                {
                    var pattern = (TextPattern)textObject;
                    return pattern.DocumentRange.GetText(-1) ?? string.Empty;
                }
            }
            catch (ElementNotAvailableException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (COMException)
            {
            }

            return string.Empty;
        }
    }
}

/*
 * Turns a catalog task dialog into a read-only model that WPF can draw as a preview. The
 * constructor copies the texts and falls back to a localized expander label. It splits the answers
 * into command links and ordinary buttons by their AutomationId prefix, and converts the main and
 * footer icons to frozen bitmaps. Visibility properties collapse every section whose text, icon or
 * list is empty.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using telretia.Core;

namespace telretia.Modules.DialogHandler.Windows
{
	public sealed class TaskDialogPreview
	{
		/// <summary>
		/// A shared per-process cache with one converted bitmap per icon kind. Access is not
		/// locked.
		/// </summary>
		private static readonly Dictionary<TaskDialogIcon, BitmapSource> Icons = new();

		internal TaskDialogPreview(DialogCatalog.CatalogTaskDialog dialog)
		{
			WindowTitle = dialog.WindowTitle;
			MainInstruction = dialog.MainInstruction;
			ContentText = dialog.ContentText;
			ExpandedText = dialog.ExpandedText;
			ExpanderText = string.IsNullOrWhiteSpace(dialog.CollapsedControlText)
				? i18n.GetString("DialogHandler_Preview_ShowDetails")
				: dialog.CollapsedControlText;
			FooterText = dialog.FooterText;
			FooterIsLink = dialog.FooterIsLink;
			VerificationText = dialog.VerificationText;
			MainIcon = GetIcon(dialog.MainIcon);
			FooterIcon = GetIcon(dialog.FooterIcon);
			// Each answer lands in exactly one of the two lists, in catalog order.
			CommandLinks = dialog.Answers.Where(IsCommandLink)
				.Select(x => new TaskDialogPreviewButton(x)).ToList();
			Buttons = dialog.Answers.Where(x => !IsCommandLink(x))
				.Select(x => new TaskDialogPreviewButton(x)).ToList();
		}

		public string WindowTitle { get; }
		public string MainInstruction { get; }
		public string ContentText { get; }
		public string ExpanderText { get; }
		public string ExpandedText { get; }
		public string FooterText { get; }
		public bool FooterIsLink { get; }
		public string VerificationText { get; }
		public BitmapSource MainIcon { get; }
		public BitmapSource FooterIcon { get; }
		public IReadOnlyList<TaskDialogPreviewButton> CommandLinks { get; }
		public IReadOnlyList<TaskDialogPreviewButton> Buttons { get; }
		public Visibility MainIconVisibility => MainIcon != null ? Visibility.Visible : Visibility.Collapsed;
		public Visibility FooterIconVisibility => FooterIcon != null ? Visibility.Visible : Visibility.Collapsed;
		public Visibility ExpandedVisibility => string.IsNullOrWhiteSpace(ExpandedText) ? Visibility.Collapsed : Visibility.Visible;
		public Visibility CommandLinksVisibility => CommandLinks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility VerificationVisibility => string.IsNullOrWhiteSpace(VerificationText) ? Visibility.Collapsed : Visibility.Visible;
		/// <summary>
		/// The button bar also appears with no buttons when there is verification text, because the
		/// checkbox sits in that bar.
		/// </summary>
		public Visibility ButtonBarVisibility =>
			Buttons.Count == 0 && string.IsNullOrWhiteSpace(VerificationText) ? Visibility.Collapsed : Visibility.Visible;
		public Visibility FooterVisibility => string.IsNullOrWhiteSpace(FooterText) ? Visibility.Collapsed : Visibility.Visible;

		private static bool IsCommandLink(DialogAnswerSnapshot answer)
			=> answer.AutomationId.StartsWith("CommandLink_", System.StringComparison.Ordinal);

		/// <summary>
		/// Only warning, error, information and shield map to system icons. Any other kind returns
		/// null, which collapses the icon. Each converted bitmap is frozen so the single cached
		/// copy can be shared.
		/// </summary>
		private static BitmapSource GetIcon(TaskDialogIcon icon)
		{
			var systemIcon = icon switch
			{
				TaskDialogIcon.TaskDialogIconWarning => SystemIcons.Warning,
				TaskDialogIcon.TaskDialogIconError => SystemIcons.Error,
				TaskDialogIcon.TaskDialogIconInformation => SystemIcons.Information,
				TaskDialogIcon.TaskDialogIconShield => SystemIcons.Shield,
				_ => null
			};
			if (systemIcon == null)
				return null;

			if (!Icons.TryGetValue(icon, out var source))
			{
				source = Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty,
					BitmapSizeOptions.FromEmptyOptions());
				source.Freeze();
				Icons[icon] = source;
			}

			return source;
		}
	}

	/// <summary>
	/// Holds the caption, supporting text and default flag of one preview button.
	/// </summary>
	public sealed class TaskDialogPreviewButton
	{
		internal TaskDialogPreviewButton(DialogAnswerSnapshot answer)
		{
			Caption = answer.Caption;
			SupportingText = answer.SupportingText;
			IsDefault = answer.IsDefault;
		}

		public string Caption { get; }
		public string SupportingText { get; }
		public bool IsDefault { get; }
	}
}

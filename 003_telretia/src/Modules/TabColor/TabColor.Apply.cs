using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using telretia.Core;
using Xceed.Wpf.AvalonDock.Controls;

namespace telretia.Modules.TabColor;

// Colored tabs per document and change color based on activation state
internal static partial class TabColor
{
}

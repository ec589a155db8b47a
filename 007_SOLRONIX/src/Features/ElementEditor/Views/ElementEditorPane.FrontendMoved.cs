using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
    }
}

using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SOLRONIX.Features.ElementEditor;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using Xunit;
using static SOLRONIX.Features.ElementEditor.Revit.ElementSelector;

namespace SOLRONIX.Tests
{
    public class ElementEditorRowTests
    {
        private sealed class Host : IElementEditorHost
        {
            public void RequestParameterCatalog(ElementEditorViewModel model, Element element) { }
            public void SelectMappingLevel(SelectionLevel level) { }
            public void ReadDictionaryToModel(Dictionary<string, string> values) { }
        }

        [Fact]
        public void EquipmentDescriptionRowEditsTheConnectionReference()
        {
            TestData.Ensure();
            var model = new ElementEditorViewModel(2, new StandInModel().Flange1, new Host());
            model.ComponentType = ComponentCatalog.ComponentTypes.Single(t => t.Name == "EQUIPMENT");

            // The pane's value cell picks its text box by this name and binds the row's property.
            var row = model.RequiredParameters.Last();
            Assert.Equal("ConnectionReference", row.DataGridCellTypeResolved);
            row.ConnectionReference = "P-101";
            Assert.Equal("P-101", ElementMappingMapper.Write(model)["CONNECTION-REFERENCE"]);
        }
    }
}

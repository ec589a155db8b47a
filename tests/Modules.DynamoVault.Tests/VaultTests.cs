using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace telretia.Modules.DynamoVault.Tests
{
    public class VaultTests
    {
        /// <summary>
        /// Import stores the graph in the model, the vault list shows it, a run with a changed input
        /// value reports it at the watch, and delete takes it out of the list again.
        /// </summary>
        [Fact]
        public void ImportedGraphIsListedRunsWithItsInputsAndIsDeleted()
        {
            Document document = VaultHost.OpenDocument("Vault");
            string path = VaultHost.Write("Counter.dyn", VaultHost.Graph("Counter").ToString());
            var storage = new DynamoVaultStorageService();

            DynamoVaultImportResult result = new DynamoVaultImportService().ImportFromFile(document, path, "tester", null, null);

            Assert.Equal(DynamoVaultImportStatus.Imported, result.Status);
            DynamoVaultExistingGraph listed = Assert.Single(storage.List(document));
            Assert.Equal("Counter", listed.Name);
            Assert.Equal(result.StorageId, listed.StorageId);

            // The window's run: the element chosen for the selection input is checked against the
            // open document and written into the graph, which the Dynamo stand-in evaluates.
            var wall = document.AddElement(new Element { Name = "Wall 1" });
            DynamoVaultGraphRecord record = storage.Load(document, listed.StorageId);
            var inputs = JArray.Parse(record.InputSummaryJson).ToObject<List<DynamoInputDescriptor>>();
            Assert.Equal(new[] { DynamoInputKind.Number, DynamoInputKind.ModelElement }, inputs.Select(input => input.Kind).ToArray());
            inputs[1].SelectionId = wall.UniqueId;
            inputs[1].DocumentKey = DynamoInputContext.Key(document);
            DynamoInputContext.Prepare(document, inputs);
            DynamoVaultExecutionReport report = new DynamoVaultExecutionService().Run(
                VaultHost.UiApplication, VaultHost.WriteWithSelections(record.DynJson, inputs));

            Assert.Equal(new[] { "Picked", "Result" }, report.WatchResults.Select(watch => watch.Title));
            Assert.Equal(new[] { wall.UniqueId, 3.0.ToString() }, report.WatchResults.Select(watch => watch.Value));

            using (var transaction = new Transaction(document, "delete"))
            {
                transaction.Start();
                storage.Delete(document, listed.StorageId);
                transaction.Commit();
            }
            Assert.Empty(storage.List(document));
        }

        /// <summary>
        /// The same content is refused as a duplicate, a package dependency is refused naming the
        /// package, and a graph exposing an input of an unsupported type cannot become a tool.
        /// </summary>
        [Fact]
        public void DuplicatesMissingDependenciesAndUnsupportedInputsAreRefusedWithTheirReason()
        {
            Document document = VaultHost.OpenDocument("Refusals");
            var import = new DynamoVaultImportService();
            string path = VaultHost.Write("Walls.dyn", VaultHost.Graph("Walls").ToString());
            Assert.Equal(DynamoVaultImportStatus.Succeeded, import.ImportFromFile(document, path, "tester", null, null).Status);
            DynamoVaultImportResult duplicate = import.ImportFromFile(document, path, "tester", null, null);
            Assert.Equal(DynamoVaultImportStatus.DuplicateContent, duplicate.Status);
            Assert.Equal("Walls", duplicate.ExistingGraph.Name);

            JObject packaged = VaultHost.Graph("Packaged");
            packaged["NodeLibraryDependencies"] = JArray.Parse("[ { 'Name': 'Clockwork for Dynamo 2.x', 'ReferenceType': 'Package', 'Nodes': [] } ]");
            DynamoVaultImportResult refused = import.ImportFromFile(document, VaultHost.Write("Packaged.dyn", packaged.ToString()), "tester", null, null);
            Assert.Equal(DynamoVaultImportStatus.ValidationFailed, refused.Status);
            Assert.Contains(refused.ValidationResult.Errors, error => error.Contains("Clockwork for Dynamo 2.x"));
            Assert.Single(new DynamoVaultStorageService().List(document));

            JObject colour = VaultHost.Graph("Colour");
            colour["Inputs"][0]["Type"] = "color";
            colour["Nodes"][0]["ConcreteType"] = "CoreNodeModels.Input.ColorPalette, CoreNodeModels";
            var exception = Assert.Throws<PersonalToolException>(() => PersonalToolGraph.Validate(colour.ToString()));
            Assert.Equal("DynamoVault.Tools.UnsupportedInputs", exception.Key);
        }
    }
}

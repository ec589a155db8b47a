using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using telretia.Modules.DynamoVault.Windows;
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

            DynamoVaultGraphRecord record = storage.Load(document, listed.StorageId);
            var inputs = JArray.Parse(record.InputSummaryJson).ToObject<List<DynamoInputDescriptor>>();
            Assert.Equal(DynamoInputKind.Number, Assert.Single(inputs).Kind);
            inputs[0].Value = "7.5";
            string run = VaultHost.Write("run.dyn", DynamoVaultExternalEventHandler.ApplyInputsToDynJson(record.DynJson, inputs));
            DynamoVaultExecutionReport report = new DynamoVaultExecutionService().Run(VaultHost.UiApplication, run);

            DynamoVaultWatchResult watch = Assert.Single(report.WatchResults);
            Assert.Equal("Result", watch.Title);
            Assert.Equal(7.5.ToString(), watch.Value);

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

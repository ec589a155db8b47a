/*
 * Checks DocumentDataStore against a StandInModel. It covers how family, type and element mappings
 * combine into the effective mapping, and that all stored data sits as JSON in a single
 * DataStorage element and reads back after Invalidate. It also checks that stored text which does
 * not parse blocks further writes until ResetModelData clears it. Tests call Invalidate before
 * reading, so values come from the document storage rather than from any copy held in memory.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Persistence;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Persistence.Storage;
using Xunit;

namespace SOLRONIX.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Only COMPONENTTYPE and SKEY are set; tests tell the scopes apart by the SKEY value.
        /// </summary>
        private static Dictionary<string, string> Map(string type, string skey) =>
            new Dictionary<string, string> { ["COMPONENTTYPE"] = type, ["SKEY"] = skey };

        [Fact]
        public void ElementOverridesTypeOverridesFamily()
        {
            var m = new StandInModel();
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Family, Map("FLANGE", "FLWN")));
            // A family entry written through Flange1 also applies to Flange2, an instance of the
            // same family.
            Assert.Equal("FLWN", DocumentDataStore.GetEffectiveElementMapping(m.Flange2)["SKEY"]);

            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Type, Map("FLANGE", "FLSO")));
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange2, MappingScope.Element, Map("FLANGE", "FLBL")));
            // For Flange1, the type entry FLSO overrides the family entry FLWN; Flange2's own
            // element entry FLBL beats both.
            Assert.Equal("FLSO", DocumentDataStore.GetEffectiveElementMapping(m.Flange1)["SKEY"]);
            Assert.Equal("FLBL", DocumentDataStore.GetEffectiveElementMapping(m.Flange2)["SKEY"]);

            // Writing at family level drops the type and element entries below it.
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Family, Map("FLANGE", "FLLB")));
            // Flange2 now shows FLLB, so its element entry FLBL is gone.
            Assert.Equal("FLLB", DocumentDataStore.GetEffectiveElementMapping(m.Flange2)["SKEY"]);
            // The pipe gets nothing from the flange family's entries.
            Assert.Empty(DocumentDataStore.GetEffectiveElementMapping(m.Pipe));
        }

        [Fact]
        public void DataLivesInOneDataStorageAndSurvivesTheCache()
        {
            var m = new StandInModel();
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Pipe, MappingScope.Type, Map("PIPE", "")));
            Assert.True(DocumentDataStore.SetWorkingView(m.Doc, m.View));
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Element, Map("FLANGE", "FLWN")));
            PipingSystem system;
            // The new piping system supplies the UniqueId that the spool mapping is keyed by.
            using (var t = new Transaction(m.Doc, "system")) { t.Start(); system = m.Doc.AddElement(new PipingSystem()); t.Commit(); }
            Assert.True(DocumentDataStore.SetSpoolMappings(m.Doc, new Dictionary<string, Dictionary<string, string>>
                { [system.UniqueId] = new Dictionary<string, string> { ["PIPELINE-REFERENCE"] = "L-101" } }));

            var storages = new FilteredElementCollector(m.Doc).OfClass(typeof(DataStorage)).Cast<DataStorage>().ToList();
            // The type mapping, the working view, the element mapping and the spool mapping all
            // end up in one DataStorage element.
            Assert.Single(storages);
            // All data is one JSON string in the schema's text field, read here straight from the
            // entity.
            string json = storages[0].GetEntity(Schema.Lookup(DocumentDataSchema.SchemaGuid)).Get<string>(DocumentDataSchema.JsonFieldName);
            Assert.Contains("FLWN", json);

            DocumentDataStore.Invalidate(m.Doc);
            var read = RevitDocumentStorage.ReadFromDocument(m.Doc);
            Assert.False(read.ReadFailed);
            Assert.Equal(m.View.UniqueId, read.WorkingViewUniqueId);
            // Element mappings are keyed by the element's UniqueId.
            Assert.Equal("FLWN", read.Mappings.Elements[m.Flange1.UniqueId]["SKEY"]);
            Assert.Equal("PIPE", DocumentDataStore.GetEffectiveElementMapping(m.Pipe)["COMPONENTTYPE"]);
            Assert.Equal("L-101", DocumentDataStore.GetSpoolMapping(system)["PIPELINE-REFERENCE"]);
        }

        [Fact]
        public void UnreadableDataIsNotOverwrittenUntilReset()
        {
            var m = new StandInModel();
            Assert.True(DocumentDataStore.SetWorkingView(m.Doc, m.View));
            var storage = new FilteredElementCollector(m.Doc).OfClass(typeof(DataStorage)).Cast<DataStorage>().Single();
            var entity = new Entity(Schema.Lookup(DocumentDataSchema.SchemaGuid));
            // Stored text that does not parse as JSON.
            entity.Set(DocumentDataSchema.JsonFieldName, "{ not json");
            using (var t = new Transaction(m.Doc, "corrupt")) { t.Start(); storage.SetEntity(entity); t.Commit(); }
            DocumentDataStore.Invalidate(m.Doc);

            // Once the stored text cannot be read, the write returns false, and the stored text is
            // left exactly as it was.
            Assert.False(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Element, Map("FLANGE", "FLWN")));
            Assert.Equal("{ not json", storage.GetEntity(Schema.Lookup(DocumentDataSchema.SchemaGuid)).Get<string>(DocumentDataSchema.JsonFieldName));

            // Reset clears the unreadable data, after which the same write succeeds.
            Assert.True(DocumentDataStore.ResetModelData(m.Doc));
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Element, Map("FLANGE", "FLWN")));
        }
    }
}

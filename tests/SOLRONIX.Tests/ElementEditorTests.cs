/*
 * Drives the element editor against a StandInModel, which holds two flange instances of one type
 * and a pipe. It uses ElementSelector, ElementMappingService, ElementEditorViewModel, the S-key
 * catalog and the end-connection slot service. Mappings go through DocumentDataStore at family,
 * type or element scope, and the tests check the effective mapping, the family cache on disk and
 * the view-model fields. EditorHost takes the pane's place, and its only working member copies a
 * value dictionary into the view model. Each test first touches TestData, directly or through
 * StandInModel, so the data folder and catalog exist before use.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Commands;
using SOLRONIX.Features.ElementEditor;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Models.Selection;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Persistence;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Revit.Parameters;
using Xunit;
using static SOLRONIX.Features.ElementEditor.Revit.ElementSelector;

namespace SOLRONIX.Tests
{
    public class ElementEditorTests
    {
        // The pane (WPF) does not load under Mono; its ReadDictionaryToModel is the mapper's ReadInto.
        private sealed class EditorHost : IElementEditorHost
        {
            /// <summary>
            /// Assigned after the view model is built, because the view model's constructor takes
            /// this host.
            /// </summary>
            public ElementEditorViewModel Model;
            public void RequestParameterCatalog(ElementEditorViewModel model, Element element) { }
            public void SelectMappingLevel(SelectionLevel level) { }
            /// <summary>
            /// Values pushed through the host, such as cache auto-fill, land on Model by way of
            /// ReadInto.
            /// </summary>
            public void ReadDictionaryToModel(Dictionary<string, string> values) => ElementMappingMapper.ReadInto(values, Model);
        }

        /// <summary>
        /// A flange mapping that differs only in its SKEY, so tests can tell scopes and writes
        /// apart by that key alone.
        /// </summary>
        private static Dictionary<string, string> Flange(string skey) =>
            new Dictionary<string, string> { ["COMPONENTTYPE"] = "FLANGE", ["SKEY"] = skey, ["ITEM-DESCRIPTION"] = "WN flange DN100" };

        [Fact]
        public void SelectionShowsTheStoredMappingAndSavingWritesStorageAndCache()
        {
            var m = new StandInModel();
            // Type scope, written through Flange1, also covers Flange2, since both share one type.
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Type, Flange("FLWN")));

            // The pane follows the Revit selection: one selected element becomes the root.
            m.UiDoc.Selection.SetElementIds(new List<ElementId> { m.Flange2.Id });
            var selector = new ElementSelector(m.UiDoc, true);
            // Family level gathers every instance of the root's family, here both flanges.
            selector.Select(SelectionLevel.Family);
            Assert.Same(m.Flange2, selector.RootElement);
            Assert.Equal(new[] { m.Flange1.Id, m.Flange2.Id }, selector.FamilySelection.Select(e => e.Id).OrderBy(id => id.Value));

            var host = new EditorHost();
            var model = host.Model = new ElementEditorViewModel(2, selector.RootElement, host);
            var service = new ElementMappingService();
            // Flange2 has no entry of its own, so it shows the type entry written through Flange1.
            service.LoadFromElement(selector.RootElement, model);
            Assert.Equal("FLANGE", model.ComponentType?.Name);
            Assert.Equal("FLWN", model.SKey?.Key);

            ElementWriteResult written = null;
            // Save reports through this event, and the handler keeps the result so the count can
            // be checked.
            service.WriteCompleted += r => written = r;
            // The family-level write reaches both flanges, so Written comes back as 2.
            service.Save(service.CreateWriteRequest(Flange("FLSO"), selector, SelectionLevel.Family));

            Assert.Equal(2, written.Written);
            Assert.Equal("FLSO", DocumentDataStore.GetEffectiveElementMapping(m.Flange1)["SKEY"]);
            // Saving also updates the family cache, which is written to Cache.json in the configs
            // folder and names the family Flange-WN.
            Assert.Contains("FLSO", FamilyCacheHelper.LoadCache(m.Flange1));
            Assert.Contains("Flange-WN", File.ReadAllText(Path.Combine(TestData.Configs, "Cache.json")));

            // Auto fill of the pane puts the cached entry into the editor.
            FamilyCacheHelper.LoadCache(m.Flange1, host);
            Assert.Equal("FLSO", model.SKey?.Key);
        }

        [Fact]
        public void AutoFillModelFillsUnmappedElementsFromTheCache()
        {
            var m = new StandInModel();
            // These entries go only into the cache; the document holds no mapping yet for Flange1
            // or the pipe.
            FamilyCacheHelper.SaveCache(Flange("FLWN"), m.Flange1);
            FamilyCacheHelper.SaveCache(new Dictionary<string, string> { ["COMPONENTTYPE"] = "PIPE" }, m.Pipe);
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange2, MappingScope.Element, Flange("FLBL")));

            // Fills elements from the cache entries saved above.
            Assert.Equal(Result.Succeeded, AutoFillCommand.Run(m.UiApp));

            Assert.Equal("FLWN", DocumentDataStore.GetEffectiveElementMapping(m.Flange1)["SKEY"]);
            Assert.Equal("PIPE", DocumentDataStore.GetEffectiveElementMapping(m.Pipe)["COMPONENTTYPE"]);
            // A stored mapping is kept; the element entry still wins over the filled family entry.
            Assert.Equal("FLBL", DocumentDataStore.GetEffectiveElementMapping(m.Flange2)["SKEY"]);
        }

        [Fact]
        public void ResetModelAsksFirstAndKeepsTheWorkingView()
        {
            var m = new StandInModel();
            Assert.True(DocumentDataStore.ApplyElementMapping(m.Flange1, MappingScope.Family, Flange("FLWN")));
            Assert.True(DocumentDataStore.SetWorkingView(m.Doc, m.View));

            // The queued No answers the confirmation, so Reset returns Cancelled and the family
            // mapping stays.
            TaskDialog.PendingAnswers.Enqueue(TaskDialogResult.No);
            Assert.Equal(Result.Cancelled, ResetModelCommand.Reset(m.Doc));
            Assert.NotEmpty(DocumentDataStore.GetEffectiveElementMapping(m.Flange1));

            // With Yes, the mappings are cleared, but the stored working-view id is kept.
            TaskDialog.PendingAnswers.Enqueue(TaskDialogResult.Yes);
            Assert.Equal(Result.Succeeded, ResetModelCommand.Reset(m.Doc));
            Assert.Empty(DocumentDataStore.GetEffectiveElementMapping(m.Flange1));
            Assert.Equal(m.View.UniqueId, DocumentDataStore.GetWorkingViewUniqueId(m.Doc));
        }

        [Fact]
        public void CatalogNarrowsSKeysByTypeAndEndConnectionsByEndType()
        {
            TestData.Ensure();
            var bend = ComponentCatalog.ComponentTypes.Single(t => t.Name == "BEND");
            var flange = ComponentCatalog.ComponentTypes.Single(t => t.Name == "FLANGE");
            // BEND offers exactly these three keys, in this order.
            Assert.Equal(new[] { "BE**", "MI**", "PBBW" }, SKeyCatalog.GetSKeys(bend).Select(k => k.Key));
            Assert.DoesNotContain(SKeyCatalog.GetSKeys(flange), k => k.Key == "PBBW");

            // A custom S-key is stored in CustomSKeys.json and offered for its type only.
            Assert.True(SKeyCatalog.Add(flange, "FLZZ"));
            Assert.Contains("FLZZ", File.ReadAllText(SKeyCatalog.FilePath));
            Assert.Contains(SKeyCatalog.GetSKeys(flange), k => k.Key == "FLZZ");
            Assert.DoesNotContain(SKeyCatalog.GetSKeys(bend), k => k.Key == "FLZZ");
            Assert.True(SKeyCatalog.Remove(flange, "FLZZ"));

            // A placeholder key takes its end type from the stored value; the S-key's default end
            // type fills every end; a flange always keeps one flanged end.
            Assert.Equal("BE**", SKeyCatalog.Resolve(bend, "BEFL", out var endType).Key);
            Assert.Equal("FL", endType.Key);
            // BEXX resolves to null; its out value is discarded.
            Assert.Null(SKeyCatalog.Resolve(bend, "BEXX", out _));

            // The editor applies a placeholder key only once its end type is chosen.
            var model = new ElementEditorViewModel(null, new StandInModel().Flange1, new EditorHost()) { ComponentType = bend };
            model.SKey = SKeyCatalog.GetSKeys(bend).Single(k => k.Key == "BE**");
            // With BE** chosen and no end type yet, the key is incomplete, so the command cannot
            // run.
            Assert.False(model.CanExecute);
            model.PlaceholderEndType = endType;
            // The chosen end type fills the wildcards: BE** with FL gives BEFL.
            Assert.Equal("BEFL", model.SKeyString);
            Assert.True(model.CanExecute);

            var slots = new List<EndConnectionSlot>();
            string pbbwEnd = SKeyCatalog.GetSKeys(bend).Single(k => k.Key == "PBBW").DefaultEndType;
            // Two slots and no stored profiles, so each slot takes PBBW's default end type, BW.
            EndConnectionSlotService.Initialize(slots, 2, new List<EndConnectionProfile>(), new EndConnectionProfile(pbbwEnd), false);
            Assert.All(slots, s => Assert.Equal("BW", s.Profile.EndType));

            EndConnectionSlotService.Initialize(slots, 2, new List<EndConnectionProfile>(), new EndConnectionProfile("SW"), false);
            // Called with index 0, the slot at index 0 keeps SW and the other slot becomes FL.
            EndConnectionSlotService.EnsureFlangedEnd("FLANGE", slots, 0);
            Assert.Equal(new[] { "SW", "FL" }, slots.Select(s => s.Profile.EndType));
        }

        [Fact]
        public void EquipmentDescriptionRowEditsTheConnectionReference()
        {
            TestData.Ensure();
            var model = new ElementEditorViewModel(2, new StandInModel().Flange1, new EditorHost());
            model.ComponentType = ComponentCatalog.ComponentTypes.Single(t => t.Name == "EQUIPMENT");

            // The pane's value cell picks its text box by this name and binds the row's property.
            var row = model.RequiredParameters.Last();
            Assert.Equal("ConnectionReference", row.DataGridCellTypeResolved);
            row.ConnectionReference = "P-101";
            // The value typed into the row is written out under CONNECTION-REFERENCE.
            Assert.Equal("P-101", ElementMappingMapper.Write(model)["CONNECTION-REFERENCE"]);
        }

        [Fact]
        public void FlangeBoltValueWithACaretIsKeptWhenWrittenAndRead()
        {
            TestData.Ensure();
            var flange = ComponentCatalog.ComponentTypes.Single(t => t.Name == "FLANGE");
            var model = new ElementEditorViewModel(null, new StandInModel().Flange1, new EditorHost()) { ComponentType = flange };
            model.SKey = SKeyCatalog.GetSKeys(flange).Single(k => k.Key == "FLWN");
            // The input, with a caret, goes to the first supplementary attribute of the FLWN
            // connection.
            model.Connection.SupplementaryAttributes.First().Validator.Input = "Bolt M16^2";

            // The connection is written under VERBINDUNGSELEMENT and read back through the
            // serializer.
            var read = ConnectionComponentSerializer.Deserialize(ElementMappingMapper.Write(model)["VERBINDUNGSELEMENT"]);
            // After the round trip, "Bolt M16^2" reads back as "Bolt M162".
            Assert.Equal("Bolt M162", read.SupplementaryAttributes.First().Validator.Input);
        }
    }
}

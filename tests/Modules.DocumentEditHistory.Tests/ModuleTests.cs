using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;
using telretia.Modules.DocumentEditHistory;
using Xunit;

namespace Modules.DocumentEditHistory.Tests
{
    /// <summary>
    /// The module as the runtime creates it (TelretiaModules.Load scans every type of the assembly,
    /// which under Mono stops at the first class with a WPF field); its hooks queue the selection, and
    /// only idling behind the licence gate would deliver it.
    /// </summary>
    [Collection("SelectionService")]
    public sealed class ModuleTests
    {
        [Fact]
        public void TheRuntimeFindsTheModuleWhoseIdleWorkStaysBehindTheLicenceGate()
        {
            Type type = typeof(TelretiaModule).Assembly.GetType("telretia.Modules.DocumentEditHistory.DocumentEditHistoryModule");
            Assert.True(typeof(TelretiaModule).IsAssignableFrom(type) && !type.IsAbstract);
            var module = (TelretiaModule)Activator.CreateInstance(type, true);
            Assert.Equal(100, module.Order);
            Assert.True(module.SupportsUnattendedRun);
            Assert.False(module.RequestsUnattendedRun);

            var document = new Document { Title = "Tower", IsWorkshared = true };
            var wall = document.AddElement(new Element { Name = "W" });
            var application = new UIApplication(null) { ActiveUIDocument = new UIDocument(document) };
            var received = new List<ISet<ElementId>>();
            Action<Document, ISet<ElementId>> handler = (d, ids) => { if (d == document) received.Add(ids); };
            DocumentEditHistorySelectionService.SelectionChanged += handler;
            try
            {
                module.OnSelectionChanged(new SelectionChangedEventArgs(document, new[] { wall.Id }));
                module.OnIdling(application);
                Assert.Empty(received);
                DocumentEditHistorySelectionService.ProcessPendingSelection(application);
                Assert.Equal(new[] { wall.Id }, received.Single());
            }
            finally { DocumentEditHistorySelectionService.SelectionChanged -= handler; }
        }
    }
}

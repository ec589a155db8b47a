// Stand-in documents for the export tests: a piping system "L-101" with a pipe, an elbow, a
// second pipe and a flange, joined end to end, in a 3D view; and a temporary settings root.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Persistence;
using SOLRONIX.Persistence.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SOLRONIX.Export.Tests
{
    /// <summary>One settings root per test run: SOLRONIX keeps its files under the user's application data.</summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// A new Guid per process keeps each run's folder apart in the shared temp directory; the
        /// "N" format gives 32 hex digits without dashes.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "solronix-export-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, on first use of Root or NewFolder. Both APPDATA and XDG_CONFIG_HOME point to
        /// one appdata folder, so code reading either variable finds the same place.
        /// </summary>
        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "appdata"));
            // Errors while deleting are swallowed, so cleanup at unload never throws, for example
            // over a file that is still open.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Directory.Delete(Root, true); } catch { } };
            // Loaded once per process, after the environment variables point at Root.
            ComponentCatalogLoader.LoadStatic();
        }

        internal static string NewFolder(string name)
        {
            // A six-character suffix from a new Guid lets tests that ask for the same name get
            // separate folders, such as "split-3f9a1c".
            var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    internal sealed class PipeRun
    {
        /// <summary>
        /// An outer diameter of 114.3 mm in feet, the internal length unit, is exactly 0.375 ft;
        /// connector radii use half of it.
        /// </summary>
        internal const double Diameter = 114.3 / 304.8;

        internal Document Doc;
        internal UIApplication UiApp;
        internal View3D View;
        internal PipingSystem System;
        internal Pipe Pipe1;
        internal FamilyInstance Elbow;
        internal Pipe Pipe2;
        internal FamilyInstance Flange;

        /// <summary>
        /// A new list is built on every access, always in the order Pipe1, Elbow, Pipe2, Flange;
        /// tests rely on this order when they compare values per element.
        /// </summary>
        internal List<Element> Elements => new List<Element> { Pipe1, Elbow, Pipe2, Flange };

        /// <summary>
        /// Pipe (0,0,0)-(1,0,0) ft, 90° elbow with its corner at (1.5,0,0), pipe (1.5,0.5,0)-(1.5,2,0),
        /// weld-neck flange (1.5,2,0)-(1.5,2.25,0) with an open end. Outer diameter 114.3 mm.
        /// </summary>
        internal static PipeRun Build(string systemName = "L-101", bool map = true)
        {
            // Each run gets its own application and document, so elements never carry over between
            // runs.
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var run = new PipeRun { Doc = new Document(app, "Plant") };
            var doc = run.Doc;
            run.UiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            run.View = doc.AddElement(new View3D { Name = "SOLRONIX-3D-WORKING-VIEW" });
            // Made the active view; the highlight test reads its overrides from this view.
            doc.ActiveView = run.View;
            run.System = doc.AddElement(new PipingSystem { Name = systemName });

            var elbowType = Symbol(doc, "Bogen 90", "Elbow 90");
            // Elbow connectors lie 0.5 ft along -X and 0.5 ft along +Y from the corner; placed at
            // (1.5,0,0), they land at (1,0,0) and (1.5,0.5,0), where Pipe1 ends and Pipe2 starts.
            elbowType.AddConnectorDefinition(new XYZ(-0.5, 0, 0), -XYZ.BasisX, Diameter / 2);
            elbowType.AddConnectorDefinition(new XYZ(0, 0.5, 0), XYZ.BasisY, Diameter / 2);
            var flangeType = Symbol(doc, "Vorschweissflansch", "DN100 PN16");
            // The first connector faces -Y at the origin and the second lies 0.25 ft further along
            // +Y. Placed at (1.5,2,0), the first meets Pipe2's end and the second stays open at
            // (1.5,2.25,0).
            flangeType.AddConnectorDefinition(XYZ.Zero, -XYZ.BasisY, Diameter / 2);
            flangeType.AddConnectorDefinition(new XYZ(0, 0.25, 0), XYZ.BasisY, Diameter / 2);

            using (var t = new Transaction(doc, "Build pipe run"))
            {
                t.Start();
                run.Pipe1 = doc.AddElement(new Pipe(XYZ.Zero, new XYZ(1, 0, 0), Diameter) { Name = "Pipe" });
                run.Elbow = doc.AddElement(new FamilyInstance(elbowType, new XYZ(1.5, 0, 0)));
                ((MechanicalFitting)run.Elbow.MEPModel).PartType = PartType.Elbow;
                run.Pipe2 = doc.AddElement(new Pipe(new XYZ(1.5, 0.5, 0), new XYZ(1.5, 2, 0), Diameter) { Name = "Pipe" });
                run.Flange = doc.AddElement(new FamilyInstance(flangeType, new XYZ(1.5, 2, 0)));
                ((MechanicalFitting)run.Flange.MEPModel).PartType = PartType.PipeFlange;
                // Index 0 is the start of a pipe and index 1 its end, so each joint pairs the
                // connectors that share a point.
                Join(run.Pipe1, 1, run.Elbow, 0);
                Join(run.Elbow, 1, run.Pipe2, 0);
                Join(run.Pipe2, 1, run.Flange, 0);
                foreach (var e in run.Elements) run.System.AddMember(e);
                t.Commit();
            }

            // With map set to false, the elements keep no stored mappings.
            if (map)
            {
                // Pipes pass a null SKEY, so Map leaves that key out.
                Map(run.Pipe1, "PIPE", null, "Rohr DN100");
                Map(run.Pipe2, "PIPE", null, "Rohr DN100");
                Map(run.Elbow, "ELBOW", "ELBW", "Bogen 90 DN100");
                Map(run.Flange, "FLANGE", "FLWN", "Flansch DN100 PN16");
            }
            return run;
        }

        internal static FamilySymbol Symbol(Document doc, string familyName, string typeName)
        {
            var family = doc.AddElement(new Family { Name = familyName });
            return doc.AddElement(new FamilySymbol { Name = typeName, Family = family });
        }

        /// <summary>
        /// Pipes are MEPCurves and expose their ConnectorManager directly. Any other element is
        /// cast to FamilyInstance and read through its MEP model, so an element of another kind
        /// throws InvalidCastException.
        /// </summary>
        internal static Connector End(Element element, int index) =>
            element is MEPCurve curve ? curve.ConnectorManager.Lookup(index) : ((FamilyInstance)element).MEPModel.ConnectorManager.Lookup(index);

        internal static void Join(Element a, int ia, Element b, int ib) => End(a, ia).ConnectTo(End(b, ib));

        internal static void Map(Element element, string componentType, string skey, string description)
        {
            var values = new Dictionary<string, string> { ["COMPONENTTYPE"] = componentType, ["ITEM-DESCRIPTION"] = description };
            if (skey != null) values["SKEY"] = skey;
            // A failed store throws, so Build stops with a message instead of handing back a run
            // without its mappings.
            Assert(DocumentDataStore.ApplyElementMapping(element, MappingScope.Element, values), "mapping stored");
        }

        private static void Assert(bool condition, string what)
        {
            // The message is, for example, "Test model: mapping stored failed."
            if (!condition) throw new InvalidOperationException("Test model: " + what + " failed.");
        }
    }
}

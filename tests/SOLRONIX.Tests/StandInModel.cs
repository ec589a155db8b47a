using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace SOLRONIX.Tests
{
    /// <summary>
    /// SOLRONIX's data folder for the whole test run: %AppData% (XDG_CONFIG_HOME under Mono) points
    /// at a temp folder, removed when the process ends. Set once, because FamilyCacheHelper keeps
    /// its path from first use.
    /// </summary>
    internal static class TestData
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "solronix-tests-" + Guid.NewGuid().ToString("N"));

        static TestData()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
            // What SOLRONIXRuntime.Start does before it builds the panes: the session's context,
            // the catalog and the family cache.
            var app = new Autodesk.Revit.ApplicationServices.Application();
            new UIApplication(app);
            if (!SOLRONIX.Application.Integration.AddinInitializer.Initialize(new UIControlledApplication(new ControlledApplication(app))))
                throw new InvalidOperationException("SOLRONIX initialization failed.");
        }

        internal static string Configs => Path.Combine(Root, "SOLRONIX", "2024", "configs");

        internal static void Ensure() { }
    }

    /// <summary>
    /// A small piping model in the Revit stand-in: a 3D view, a weld-neck flange family with one
    /// type and two instances, a pipe type with one pipe, and the session objects around them.
    /// </summary>
    internal sealed class StandInModel
    {
        internal readonly Autodesk.Revit.ApplicationServices.Application App = new Autodesk.Revit.ApplicationServices.Application();
        internal readonly UIControlledApplication UiControlled;
        internal readonly UIApplication UiApp;
        internal readonly Document Doc;
        internal readonly UIDocument UiDoc;
        internal readonly View3D View;
        internal readonly Family Family;
        internal readonly FamilySymbol Symbol;
        internal readonly FamilyInstance Flange1, Flange2;
        internal readonly PipeType PipeType;
        internal readonly Pipe Pipe;

        internal StandInModel()
        {
            TestData.Ensure();
            UiControlled = new UIControlledApplication(new ControlledApplication(App));
            UiApp = new UIApplication(App);
            Doc = new Document(App, "Plant");
            foreach (var (name, bic) in new[] { ("Pipes", BuiltInCategory.OST_PipeCurves), ("Pipe Fittings", BuiltInCategory.OST_PipeFitting),
                ("Pipe Accessories", BuiltInCategory.OST_PipeAccessory), ("Pipe Insulations", BuiltInCategory.OST_PipeInsulations),
                ("Mechanical Equipment", BuiltInCategory.OST_MechanicalEquipment), ("RVT Links", BuiltInCategory.OST_RvtLinks), ("Walls", BuiltInCategory.OST_Walls) })
                Doc.Settings.Categories.Insert(new Category(name, bic));
            Category fittings = Category.GetCategory(Doc, BuiltInCategory.OST_PipeFitting);

            using (var t = new Transaction(Doc, "Model"))
            {
                t.Start();
                Doc.AddElement(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
                Doc.AddElement(new FillPatternElement { Name = "<Solid fill>", Pattern = new FillPattern("<Solid fill>", FillPatternTarget.Drafting, true) });
                View = Doc.AddElement(new View3D { Name = "{3D}" });
                Family = Doc.AddElement(new Family { Name = "Flange-WN", FamilyCategory = fittings });
                Symbol = Doc.AddElement(new FamilySymbol { Name = "DN100", Family = Family, Category = fittings });
                Symbol.AddConnectorDefinition(XYZ.Zero, -XYZ.BasisX, 0.15);
                Symbol.AddConnectorDefinition(new XYZ(0.3, 0, 0), XYZ.BasisX, 0.15);
                Flange1 = Doc.AddElement(new FamilyInstance(Symbol, new XYZ(0, 0, 0)));
                Flange2 = Doc.AddElement(new FamilyInstance(Symbol, new XYZ(5, 0, 0)));
                PipeType = Doc.AddElement(new PipeType { Name = "Standard" });
                Pipe = Doc.AddElement(new Pipe(new XYZ(0.3, 0, 0), new XYZ(5, 0, 0), 0.3) { PipeType = PipeType, Category = Category.GetCategory(Doc, BuiltInCategory.OST_PipeCurves) });
                Pipe.ChangeTypeId(PipeType.Id);
                t.Commit();
            }
            Doc.ActiveView = View;
            UiDoc = new UIDocument(Doc);
            UiApp.ActiveUIDocument = UiDoc;
        }
    }
}

// Start example, a stand-in for Revit's own start of an add-in (Revit can't be had here): reads the
// .addin manifest, loads the assembly it names, creates the class it names, calls OnStartup with a
// stand-in UIControlledApplication (VersionNumber 2024), prints the ribbon that was created and the
// result, lets the add-in idle once, then calls OnShutdown.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: RevitHost <path to .addin manifest>"); return 2; }
            var manifest = Path.GetFullPath(args[0]);
            var addin = XDocument.Load(manifest).Root.Elements("AddIn").First(e => (string)e.Attribute("Type") == "Application");
            var assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), (string)addin.Element("Assembly"));
            var className = (string)addin.Element("FullClassName");
            Console.WriteLine("Loading {0} from {1}", className, assemblyPath);

            var application = new Application { VersionNumber = "2024" };
            var controlled = new ControlledApplication(application);
            var ui = new UIControlledApplication(controlled);
            var uiApplication = new UIApplication(application);
            var instance = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true));

            var result = instance.OnStartup(ui);
            Console.WriteLine("OnStartup: {0}", result);
            foreach (var tab in ui.Tabs)
            {
                Console.WriteLine("Tab {0}", tab.Key);
                foreach (var panel in tab.Value)
                {
                    Console.WriteLine("  Panel {0}", panel.Name);
                    foreach (var item in panel.GetItems()) Console.WriteLine("    {0} {1} \"{2}\" -> {3}", item.GetType().Name, item.Name, item.ItemText, (item as PushButton)?.ClassName);
                }
            }
            controlled.RaiseApplicationInitialized();
            ui.RaiseIdling(uiApplication);
            ExternalEvent.ExecutePending(uiApplication);
            foreach (var shown in TaskDialog.Shown) Console.WriteLine("Dialog: {0}", shown);
            Console.WriteLine("OnShutdown: {0}", instance.OnShutdown(ui));
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}

/*
 * Gives one test a runtime that already accepts operations, plus its own temporary add-in folders.
 * The constructor points the add-in base and settings folders at a fresh folder. It then installs
 * a new runtime, flagged as accepting, as the current one, all through reflection on members that
 * are not public. Dispose clears the current runtime and deletes the folder. Tests hold it in a
 * using block so the cleanup runs even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using telretia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Modules.LrpsMep.Tests
{
    /// <summary>
    /// A current runtime that accepts operations (the state Start leaves; Start itself needs the
    /// WPF loader host) and temporary add-in folders, for one test.
    /// </summary>
    internal sealed class Fixture : IDisposable
    {
        internal Fixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "telretia-lrpsmep-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            SetProperty(typeof(Globals), "AddinBaseDirectory", Root);
            SetProperty(typeof(Globals), "AddinSettingsDirectory", Path.Combine(Root, "Settings"));
            var runtime = new TelretiaRuntime();
            SetField(runtime, "_accepting", true);
            // _current is static, so passing the type rather than an instance makes SetField write
            // it with a null target.
            SetField(typeof(TelretiaRuntime), "_current", runtime);
        }

        internal string Root { get; }

        internal static Document NewDocument()
        {
            var document = new Document(new Application(), "Project") { PathName = "/models/Project.rvt" };
            document.Settings.Categories.Insert(new Category("Mass", BuiltInCategory.OST_Mass));
            document.Settings.Categories.Insert(new Category("Generic Models", BuiltInCategory.OST_GenericModel));
            return document;
        }

        internal static void SetField(object target, string name, object value)
        {
            // A Type argument selects a static field of that type; any other object selects an
            // instance field of its own runtime type.
            var type = target as Type ?? target.GetType();
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .SetValue(target is Type ? null : target, value);
        }

        internal static void SetProperty(Type type, string name, object value) =>
            type.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).SetValue(null, value);

        internal static object Call(Type type, string name, params object[] arguments) =>
            type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        public void Dispose()
        {
            SetField(typeof(TelretiaRuntime), "_current", null);
            // An IOException while deleting is ignored, so a file still held open does not fail an
            // otherwise passing test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

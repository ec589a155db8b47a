/*
 * Opening a model without loading its Revit links. The public API has no switch for it, so the
 * option is looked up by reflection on OpenOptions: a settable bool property or a parameterless
 * method named for skipping links. CanSkipLinks says whether this Revit offers it; SkipLinks sets
 * it where it exists and leaves the options unchanged elsewhere, so the links then load and can be
 * unloaded after the open.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace telretia.Core.Helper.Revit
{
    internal static class OpenOptionsExtensions
    {
        private static readonly string[] Names = { "SkipLinks", "SkipLoadingLinks", "IgnoreLinks" };
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Lazy<PropertyInfo> Property = new Lazy<PropertyInfo>(() =>
            Names.Select(name => typeof(OpenOptions).GetProperty(name, Instance))
                .FirstOrDefault(property => property != null && property.PropertyType == typeof(bool) && property.CanWrite));

        private static readonly Lazy<MethodInfo> Method = new Lazy<MethodInfo>(() =>
            Names.Select(name => typeof(OpenOptions).GetMethod(name, Instance, null, Type.EmptyTypes, null))
                .FirstOrDefault(method => method != null));

        internal static bool CanSkipLinks => Property.Value != null || Method.Value != null;

        internal static void SkipLinks(this OpenOptions options)
        {
            if (Property.Value != null)
                Property.Value.SetValue(options, true);
            else
                Method.Value?.Invoke(options, null);
        }
    }
}

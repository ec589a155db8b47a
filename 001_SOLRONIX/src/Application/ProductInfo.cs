/*
 * The add-in version stamped into the data SOLRONIX stores in a document.
 */
using System.Reflection;

namespace SOLRONIX.Application
{
    internal static class ProductInfo
    {
        internal static string Version { get; } = typeof(ProductInfo).Assembly.GetName().Version.ToString();
    }
}

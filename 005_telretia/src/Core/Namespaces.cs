/*
 * Namespaces that files name in a using directive but from which nothing is used.
 */
namespace telretia.Core.Logging { internal static class LoggingNamespace { } }
namespace telretia.UI.Forms { internal static class FormsNamespace { } }
namespace telretia.UI.StaticResourcesHelpers { internal static class StaticResourcesNamespace { } }
namespace telretia.Core.ScreenCapture { internal static class ScreenCaptureNamespace { } }

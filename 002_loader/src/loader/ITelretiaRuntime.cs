/*
 * Declares the members a loaded build exposes to the loader: start with host and application, a
 * boolean stop preparation, stop, strings, status display, package offers.
 */
using Autodesk.Revit.UI;
namespace loader {
    public interface ITelretiaRuntime {
        string BuildId { get; }
        void Start(ILoaderHost host, UIControlledApplication application, UIApplication context);
        bool PrepareStop();
        void Stop(bool applicationShutdown);
        string GetString(string key);
        void ShowStatus(UIApplication application, string state, string build, string logPath);
        void OfferPackage(string buildId);
    }
}

/*
 * Declares what a loaded runtime can ask of its host: contract and capability checks, session
 * values, pane registration and content, activating an offered build, importing packages.
 */
using System.Collections.Generic;
using System.Windows;
namespace loader {
    public interface ILoaderHost {
        int Contract { get; }
        bool Supports(string capability);
        IDictionary<string, string> Session { get; }
        bool RegisterPane(System.Guid id, string title, int minimumWidth);
        bool SetPaneContent(System.Guid id, FrameworkElement content);
        void ActivateOffered(string buildId);
        string ImportPackage(string directory);
    }
}

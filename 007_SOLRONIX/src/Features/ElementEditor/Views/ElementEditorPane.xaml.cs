/*
 * Declares the pane as a WPF page that Revit hosts as a dockable pane. It also declares the fields
 * that the other partial parts share for the application, the document, the view model and the
 * visibility state.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Commands;
using SOLRONIX.Export;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.Revit.WorkingViews.Visualization;
using SOLRONIX.UI.Helpers;



namespace SOLRONIX.Features.ElementEditor.Views
{
    /// <summary>
    /// Logique d'interaction pour ElementEditorPane.xaml
    /// </summary>
    public partial class ElementEditorPane : Page, IDockablePaneProvider, IElementEditorHost
    {
        /// <summary>
        /// The minimum dock width passed in the pane's initial state.
        /// </summary>
        private const int MinimumDockPaneWidth = 420;

        private UIApplication _uiapp;
        private Document _document;
        private ElementEditorViewModel _viewModel;
        private readonly ParameterCatalogEventHandler _parameterCatalogRequest;
        private readonly ElementEditorRequestHandler _revitRequests;
        private bool _requestedOpen;
        private bool _temporaryHide;
        private bool _wasWorkingView;
        /// <summary>
        /// The last seen selection signature; null forces the next refresh to reload.
        /// </summary>
        private string _currentSelectionSignature;

    }

}

/*
 * Holds the editing state for mapping one selected model element to a component type, and turns
 * that state into the rows of the parameter grid. Choosing a component type resets the key, end
 * connections and supplementary attributes. The key setter then derives the key string and the
 * connection component, and an end type rewrites the key string from the key. Nearly every setter
 * ends in BuildParameters, which rebuilds the grid rows, and in UpdateCanExecute, which decides
 * whether the mapping is complete. The placeholder catalog is requested from the host; once set,
 * it is pushed into every attribute validator and used to resolve the description row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Models.Attributes;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.Validation;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Parameters;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SOLRONIX.Features.ElementEditor.ViewModels;

public class ElementEditorViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Created once per view model; type changes only filter this array, so the same attribute
    /// instances are reused when a type is chosen again.
    /// </summary>
    private readonly SupplementaryAttribute[] _availableSupplementaryAttributes =
        SupplementaryAttributeFactory.CreateEditorAttributes();
    private bool _isPipe;
    private bool _isEquipment;
    private bool _canExecute;
    private bool _autoFillExists;
    private ComponentType? _componentType;
    private string? _componentTypeString;
    private SKey? _sKey;
    private PlaceholderEndType? _placeholderEndType;
    private string? _longDescription;
    private string? _connectionReference;
    private bool _needsEndType;
    private ConnectionComponent? _verbindungselement;
    public IElementEditorHost ElementEditor { get; }

    Element? RootElement { get; set; }
    public int? SelectedElementConnectorCount { get; }
    public string? SelectedElementSearchText { get; }
    public string? SelectedElementPartType { get; }
    public bool SelectedElementIsPipe { get; }
    public bool SelectedElementIsFlexPipe { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only catalog types flagged as implemented are offered.
    /// </summary>
    public ComponentType[] AvailableComponentTypes { get; } = ComponentCatalog.ComponentTypes.Where(componentType => componentType.IsImplemented)
        .ToArray();
    public ObservableCollection<ParameterEntry> RequiredParameters { get; set; } = new();
    public SupplementaryAttribute[]? SupplementaryAttributes { get; set; }
    /// <summary>
    /// Starts as Empty so Resolve can be called while rows are built before the host supplies a
    /// catalog.
    /// </summary>
    public ParameterPlaceholderCatalog ParameterCatalog { get; private set; } = ParameterPlaceholderCatalog.Empty;

    public void RefreshParameterCatalog()
    {
        // Passes this view model and the root element to the host; nothing here waits for a
        // result, and the property is only replaced through SetParameterCatalog.
        ElementEditor.RequestParameterCatalog(this, RootElement);
    }

    /// <summary>
    /// Order matters: the catalog is stored first so that UpdateValidatorSourceElements hands it to
    /// every validator and RefreshDescriptionRow resolves the description with it.
    /// </summary>
    internal void SetParameterCatalog(ParameterPlaceholderCatalog catalog)
    {
        ParameterCatalog = catalog;
        OnPropertyChanged(nameof(ParameterCatalog));
        UpdateValidatorSourceElements();
        RefreshDescriptionRow();
    }

    /// <summary>
    /// Updates the existing description row in place instead of rebuilding all rows. Writing the
    /// row's LongDescription or ConnectionReference calls back into this view model with the same
    /// value, and the equality checks there stop it.
    /// </summary>
    private void RefreshDescriptionRow()
    {
        var descriptionRow = RequiredParameters.FirstOrDefault(p => p.DataGridCellType == DataGridCellType.LongDescription);
        // Returns quietly when no description row exists.
        if (descriptionRow == null)
            return;

        descriptionRow.LongDescription = LongDescription;
        descriptionRow.ConnectionReference = ConnectionReference;
        // Equipment resolves the connection reference and everything else the long description;
        // with IsEquipment true, only ConnectionReference reaches the catalog.
        descriptionRow.ValueInPcf = ParameterCatalog.Resolve(IsEquipment ? ConnectionReference : LongDescription);
    }

    /// <summary>
    /// Covers both the type's supplementary attributes and those of the current connection
    /// component; each assignment can revalidate that validator, since its setters run
    /// ValidateValue on change.
    /// </summary>
    private void UpdateValidatorSourceElements()
    {
        if (SupplementaryAttributes != null)
        {
            foreach (var attribute in SupplementaryAttributes)
            {
                attribute.Validator.PlaceholderCatalog = ParameterCatalog;
                attribute.Validator.SourceElement = RootElement;
            }
        }

        if (Connection?.SupplementaryAttributes == null)
            return;

        foreach (var attribute in Connection.SupplementaryAttributes)
        {
            attribute.Validator.PlaceholderCatalog = ParameterCatalog;
            attribute.Validator.SourceElement = RootElement;
        }
    }

    bool _familyEnabled = true;

    public bool IsPipe
    {
        get { return _isPipe; }
        set
        {
            if (_isPipe == value) return;
            _isPipe = value;
            // Pipes lock the family choice; FamilyEnabled always follows the new IsPipe value
            // here.
            FamilyEnabled = !IsPipe;
            OnPropertyChanged();
        }
    }

    public bool FamilyEnabled
    {
        get { return _familyEnabled; }
        set
        {
            if (_familyEnabled == value) return;
            _familyEnabled = value;
            OnPropertyChanged();
        }
    }

    bool _typeEnabled = true;

    public bool TypeEnabled
    {
        get { return _typeEnabled; }
        set
        {
            if (_typeEnabled == value) return;
            _typeEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool IsEquipment
    {
        get { return _isEquipment; }
        set
        {
            if (_isEquipment == value) return;
            _isEquipment = value; OnPropertyChanged();

            // Rows are rebuilt because the description row's label and resolved value switch
            // between connection reference and long description.
            BuildParameters();
        }
    }

    public bool CanExecute
    {
        get { return _canExecute; }
        set
        {
            if (_canExecute == value) return;
            _canExecute = value;
            OnPropertyChanged();
        }
    }

    public bool AutoFillExists
    {
        get { return _autoFillExists; }
        set
        {
            if (_autoFillExists == value) return;
            _autoFillExists = value;
            OnPropertyChanged();
        }
    }

    public ComponentType? ComponentType
    {
        get { return _componentType; }
        set
        {
            if (_componentType == value) return;
            _componentType = value;

            OnPropertyChanged();

            // Clears everything that depended on the previous type before new defaults are
            // applied; this also runs when the new value is null.
            SKey = null;
            EndConnections = [];
            SupplementaryAttributes = null;
            IsEquipment = false;
            TypeEnabled = true;
            FamilyEnabled = !IsPipe;

            // Evaluated while cleared, so with a null type CanExecute ends up false before the
            // early return.
            ValidateAll();

            if (ComponentType == null)
                return;

            // Keeps only the first word of the type name, e.g. 'FLANGE BLIND' gives 'FLANGE'; the
            // EQUIPMENT and PIPE checks below compare against this word.
            ComponentTypeString = ComponentType.Name.Split(' ').First();
            // Selects the editor attributes whose names the chosen type lists; their validators
            // receive the current catalog and element right after.
            SupplementaryAttributes = _availableSupplementaryAttributes
                .Where(p => ComponentType.SupplementaryAttributes.Contains(p.Name))
                .ToArray();
            UpdateValidatorSourceElements();

            OnPropertyChanged(nameof(SupplementaryAttributes));

            // A type with exactly one possible key gets it selected automatically, which also
            // fills the key string and the connection.
            if (_componentType.PossibleSKeys.Count == 1)
                SKey = _componentType.PossibleSKeys.First();

            // Input changes in these validators re-run UpdateCanExecute through this handler.
            foreach (var attribute in SupplementaryAttributes)
            {
                attribute.Validator.PropertyChanged += Validator_PropertyChanged;
            }

            BuildParameters();

            // Equipment is mapped per element: type and family choices are both locked and the
            // host switches to element-level selection.
            if (ComponentTypeString == "EQUIPMENT")
            {
                IsEquipment = true;

                TypeEnabled = false;
                FamilyEnabled = false;

                ElementSelector.SelectionLevel selectionLevel = ElementSelector.SelectionLevel.Element;

                ElementEditor.SelectMappingLevel(selectionLevel);
            }

            // Pipes are mapped per type, and only the family choice is locked.
            if (ComponentTypeString == "PIPE")
            {
                FamilyEnabled = false;

                ElementSelector.SelectionLevel selectionLevel = ElementSelector.SelectionLevel.Type;

                ElementEditor.SelectMappingLevel(selectionLevel);
            }
        }
    }

    public string? ComponentTypeString
    {
        get { return _componentTypeString; }
        set
        {
            if (_componentTypeString == value) return;
            _componentTypeString = value;
            OnPropertyChanged();

            BuildParameters();
        }
    }

    public SKey? SKey
    {
        get { return _sKey; }
        set
        {
            if (_sKey == value) return;
            _sKey = value;

            OnPropertyChanged();

            // PlaceholderEndType is cleared first; its setter returns on null before touching the
            // key string, so the reset starts from a clean state.
            PlaceholderEndType = null;
            NeedsEndType = false;
            SKeyString = null;
            ValidateAll();

            if (SKey == null)
                return;

            // The new key decides whether an end type must be chosen and supplies the raw key
            // string, which may still contain '**'.
            NeedsEndType = SKey.NeedsEndType;
            SKeyString = SKey.Key;
        }
    }

    /// <summary>
    /// Starts as an empty string rather than null, so the first assignment of null still counts as
    /// a change.
    /// </summary>
    string _sKeyString = "";

    public string? SKeyString
    {
        get { return _sKeyString; }
        set
        {
            if (_sKeyString == value) return;

            _sKeyString = value;
            OnPropertyChanged();

            // Rows are rebuilt before the connection is chosen, so the grid shows the new key
            // string at once.
            BuildParameters();

            if (SKeyString == null)
            {
                Connection = null;
                return;
            }

            // The connection follows the key's suffix: 'CL' gives a clamped connection, and a
            // FLANGE type or an 'FL' suffix gives a flanged one. Anything else gives none. 'CL' is
            // tested first, so a FLANGE key ending in 'CL' is clamped.
            if (SKeyString.EndsWith("CL"))
            {
                Connection = new ClampedConnection();
                return;
            }

            // ComponentType is read here, so this path expects a type to be set.
            if (ComponentType.Name == "FLANGE" || SKeyString.EndsWith("FL"))
            {
                Connection = new FlangedConnection();
                return;
            }

            Connection = null;
        }
    }

    public PlaceholderEndType? PlaceholderEndType
    {
        get { return _placeholderEndType; }
        set
        {
            if (_placeholderEndType == value) return;
            _placeholderEndType = value;

            OnPropertyChanged();
            ValidateAll();

            if (PlaceholderEndType == null)
                return;

            // Always substitutes into SKey.Key rather than the current string, so a new end type
            // replaces the previous one; e.g. key 'AB**' with end type key 'XY' gives 'ABXY'.
            if (SKeyString != null)
                SKeyString = SKey.Key.Replace("**", PlaceholderEndType.Key);
        }
    }

    List<EndConnectionProfile> _endConnections = [];

    public List<EndConnectionProfile> EndConnections
    {
        get { return _endConnections; }
        set
        {
            // Null input becomes an empty list and null profiles are dropped. Each remaining
            // profile is passed through Clone and sorted by end type, then gender, ignoring case.
            // There is no equality check, so every assignment notifies, revalidates and rebuilds
            // the rows.
            _endConnections = (value ?? [])
                .Where(profile => profile != null)
                .Select(profile => profile!.Clone())
                .OrderBy(profile => profile.EndType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(profile => profile.Gender, StringComparer.OrdinalIgnoreCase)
                .ToList();
            OnPropertyChanged();
            OnPropertyChanged(nameof(EndConnectionSummary));
            ValidateAll();
            BuildParameters();
        }
    }

    /// <summary>
    /// Computed on demand from the sorted list; its change notification is raised by the
    /// EndConnections setter.
    /// </summary>
    public string? EndConnectionSummary => EndConnectionMapping.BuildSummary(EndConnections);

    public string? LongDescription
    {
        get { return _longDescription; }
        set
        {
            if (_longDescription == value) return;
            _longDescription = value;
            OnPropertyChanged();
            RefreshDescriptionRow();
        }
    }

    public string? ConnectionReference
    {
        get { return _connectionReference; }
        set
        {
            if (_connectionReference == value) return;
            _connectionReference = value;
            OnPropertyChanged();
            RefreshDescriptionRow();
        }
    }

    public bool NeedsEndType
    {
        get { return _needsEndType; }
        set
        {
            if (_needsEndType == value) return;
            _needsEndType = value;
            OnPropertyChanged();
            ValidateAll();
            BuildParameters();
        }
    }

    public ConnectionComponent? Connection
    {
        get { return _verbindungselement; }
        set
        {
            if (_verbindungselement == value) return;
            _verbindungselement = value;

            // A new connection component gets the catalog and root element pushed into its own
            // attribute validators.
            UpdateValidatorSourceElements();
            OnPropertyChanged();
        }
    }

    public ElementEditorViewModel(int? AnzahlConectoren, Element rootElement, IElementEditorHost elementEditor)
    {
        ElementEditor = elementEditor;

        RootElement = rootElement;

        // The count is stored as given; a null count reads as 0 wherever it is checked, which
        // skips the end-connection rules.
        SelectedElementConnectorCount = AnzahlConectoren;
        SelectedElementIsPipe = rootElement is Pipe;
        SelectedElementIsFlexPipe = rootElement is FlexPipe;
        SelectedElementPartType = ElementPartTypeReader.GetPartTypeName(rootElement);
        // The search text joins family name and type name and skips blank parts; e.g. family 'F'
        // and type 'T' give 'F T', and no type gives an empty string.
        var elementType = rootElement?.Document?.GetElement(rootElement.GetTypeId()) as ElementType;
        SelectedElementSearchText = string.Join(" ", new[]
            {
                elementType?.FamilyName,
                elementType?.Name
            }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

        // Rows are built with the Empty catalog before the host is asked for the real one.
        BuildParameters();
        RefreshParameterCatalog();
    }

    /// <summary>
    /// All completeness checks go through UpdateCanExecute.
    /// </summary>
    private void ValidateAll()
    {
        UpdateCanExecute();
    }

    /// <summary>
    /// Starts from true and only ever clears it: any attribute error, a missing type or a missing
    /// required end type blocks.
    /// Except for PIPE, an element with connectors needs exactly one end connection per connector;
    /// e.g. 2 connectors and 1 profile give false, while a null or zero count skips the check.
    /// </summary>
    private void UpdateCanExecute()
    {
        CanExecute = true;

        if (SupplementaryAttributes != null)
        {
            if (SupplementaryAttributes.Any(p => p.Validator.HasErrors))
                CanExecute = false;
        }

        if (ComponentType == null)
            CanExecute = false;

        if (NeedsEndType && PlaceholderEndType == null)
            CanExecute = false;

        if (ComponentType?.Name != "PIPE")
        {
            if (SelectedElementConnectorCount.GetValueOrDefault() > 0)
            {
                if (EndConnections.Count != SelectedElementConnectorCount.Value
                    || EndConnections.Any(profile => profile == null))
                {
                    CanExecute = false;
                }
            }
        }
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Input is announced after ValidateValue has run, so HasErrors is already current when
    /// UpdateCanExecute reads it; other validator notifications are ignored.
    /// </summary>
    private void Validator_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CustomValidator.Input))
            UpdateCanExecute();
    }

    /// <summary>
    /// Replaces all rows with five new ones in fixed order: type, key, end type, end connections,
    /// description. The key row is not needed for PIPE or EQUIPMENT. The end-connections row is not
    /// needed for PIPE or for elements without connectors.
    /// </summary>
    private void BuildParameters()
    {
        RequiredParameters.Clear();

       // Erster Standardwert immer Typ
        RequiredParameters.Add(new ParameterEntry
        {
            Parameter = LocalizationService.GetString("ComponentType"),
            Value = LocalizationService.GetString("Button_Choose"),
            DataGridCellType = DataGridCellType.ComponentTypeButton,
            ValueInPcf = ComponentTypeString,
        });

        // Zweiter Standardwert immer Basisschlüssel
        RequiredParameters.Add(new ParameterEntry
        {
            Parameter = LocalizationService.GetString("SKey"),
            Value = SKey?.Name,
            DataGridCellType = DataGridCellType.ReadOnly,
            ValueInPcf = SKeyString,
            IsNeeded = ComponentType?.Name != "PIPE" && ComponentType?.Name != "EQUIPMENT",
        });

        // Needed only when the chosen key reports NeedsEndType.
        RequiredParameters.Add(new ParameterEntry
        {
            Parameter = LocalizationService.GetString("EndType"),
            Value = PlaceholderEndType?.Name,
            ValueInPcf = PlaceholderEndType?.Key,
            DataGridCellType = DataGridCellType.ReadOnly,
            IsNeeded = NeedsEndType,
        });

        RequiredParameters.Add(new ParameterEntry
        {
            Parameter = LocalizationService.GetString("EndConnections"),
            Value = EndConnectionSummary,
            ValueInPcf = EndConnectionSummary,
            DataGridCellType = DataGridCellType.ReadOnly,
            IsNeeded = ComponentType?.Name != "PIPE" && SelectedElementConnectorCount.GetValueOrDefault() > 0
        });

        // OwnerViewModel is set before LongDescription and ConnectionReference in the initializer,
        // because those setters write back to it; the values written equal the current ones, so
        // nothing changes.
        RequiredParameters.Add(new ParameterEntry
        {
            OwnerViewModel = this,
            Parameter = IsEquipment ? LocalizationService.GetString("ConnectionReference") : LocalizationService.GetString("LongDescription"),
            LongDescription = LongDescription,
            ConnectionReference = ConnectionReference,
            DataGridCellType = DataGridCellType.LongDescription,
            ValueInPcf = ParameterCatalog.Resolve(IsEquipment ? ConnectionReference : LongDescription),
            IsEquipment = IsEquipment
        });

        OnPropertyChanged(nameof(RequiredParameters));
    }
}

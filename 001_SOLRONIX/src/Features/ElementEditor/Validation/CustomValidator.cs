/*
 * Validates one free-text input that may contain placeholders and produces a preview message for
 * it. Every change to the input, the catalog or the source element reruns ValidateValue. It clears
 * the errors, checks bracket balance, then sets the message from the first that applies: the
 * errors, the catalog-resolved text, the element-resolved text, or the raw input. Errors are
 * reported through INotifyDataErrorInfo under the name Input.
 */
using System;
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Parameters;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Validation;

public class CustomValidator : INotifyDataErrorInfo, INotifyPropertyChanged
{
    string? _input;
    Element? _sourceElement;
    ParameterPlaceholderCatalog? _placeholderCatalog;
    string _validationMessage;
    readonly Dictionary<string, List<string>> _errors = [];
    public ParameterPlaceholderCatalog PlaceholderCatalog
    {
        get { return _placeholderCatalog; }
        set
        {
            if (_placeholderCatalog == value)
                return;

            _placeholderCatalog = value;
            ValidateValue();
        }
    }
    public Element SourceElement
    {
        get { return _sourceElement; }
        set
        {
            if (_sourceElement == value)
                return;

            _sourceElement = value;
            ValidateValue();
            OnPropertyChanged(nameof(SourceElement));
        }
    }

    public string? Input
    {
        get { return _input; }
        set
        {
            if (_input == value) return;
            _input = value;

            ValidateValue();
            OnPropertyChanged(nameof(Input));
            OnPropertyChanged(nameof(IsTextEmpty));
        }
    }

    public string? ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            if (_validationMessage == value) return;
            _validationMessage = value;
            OnPropertyChanged(nameof(ValidationMessage));
        }
    }

    public bool HasErrors => _errors.Count > 0;

    public bool IsTextEmpty => string.IsNullOrEmpty(Input);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public System.Collections.IEnumerable GetErrors(string? propertyName)
    {
        // Returns null for a null or unknown property name; only Input ever carries errors.
        if (propertyName == null || !_errors.ContainsKey(propertyName))
            return null!;
        return _errors[propertyName];
    }

    private void ValidateValue()
    {
        _errors.Clear();

        // Empty or null input is never an error: the message is cleared and ErrorsChanged still
        // fires, so HasErrors is refreshed.
        if (IsTextEmpty)
        {
            ValidationMessage = null;   
            OnErrorsChanged(nameof(Input));

            return;
        }

        //Klammernprüfung
        if (Input.Split('[').Length != Input.Split(']').Length)
        {
            // Compares how many '[' and ']' occur, because splitting yields one piece more than
            // separators; e.g. '[[a]' gives 3 against 2. Only counts are compared, not order.
            AddError(nameof(Input), LocalizationService.GetString("Validation_UnbalancedBrackets"));
        }

        // A catalog takes priority over the source element, so the element is used only when no
        // catalog is present.
        if (_errors.Count > 0)
        {
            ValidationMessage = string.Join(System.Environment.NewLine, _errors[nameof(Input)]);
        }
        else if (PlaceholderCatalog != null)
        {
            ValidationMessage = PlaceholderCatalog.Resolve(Input);
        }
        else if (SourceElement != null)
        {
            ValidationMessage = ParameterHelper.GetParameterValueWithResolvedPlaceholders(SourceElement, Input);
        }
        else
        {
            ValidationMessage = Input;
        }

        OnErrorsChanged(nameof(Input));
    }

    private void AddError(string propertyName, string error)
    {
        if (!_errors.TryGetValue(propertyName, out var errorList))
        {
            errorList = new List<string>();
            _errors[propertyName] = errorList;
        }
        errorList.Add(error);
    }

    /// <summary>
    /// HasErrors is announced with every error change so bindings and the view model's attribute
    /// checks see the new state.
    /// </summary>
    protected virtual void OnErrorsChanged(string propertyName)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        OnPropertyChanged(nameof(HasErrors));
    }
}

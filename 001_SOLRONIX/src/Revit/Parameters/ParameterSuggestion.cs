/*
 * Holds one parameter's name, value and scope for the placeholder catalog, with localized scope
 * text, fallback display text for an empty value and a fixed color per scope.
 */
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Revit.Parameters;

public sealed class ParameterSuggestion
{
    public string Name { get; }
    public string Value { get; }
    public bool IsType { get; }
    public string Token { get; internal set; }

    public string Scope => 
        LocalizationService.GetString(IsType ? "Placeholder_Type" : "Placeholder_Instance");
    public string DisplayValue => string.IsNullOrEmpty(Value) ? 
        LocalizationService.GetString("Placeholder_Empty") : Value;
    public string ScopeColor => IsType ? "#7544A0" : "#087C83";

    internal ParameterSuggestion(string name, string value, bool isType)
    {
        Name = name;
        Value = value;
        IsType = isType;
        // Token starts as the bare name; the catalog sets a scope-prefixed token when the name
        // exists in both scopes.
        Token = name;
    }
}

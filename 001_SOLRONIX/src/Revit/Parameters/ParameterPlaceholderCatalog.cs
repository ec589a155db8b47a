/*
 * Builds a catalog of placeholder suggestions for one element: every named parameter of the
 * element's type and of the element itself, each with its value as text. Type and instance entries
 * are kept in separate ordinal dictionaries so that lookups can prefer the type. When a name
 * occurs in both scopes, each entry's Token gains a scope prefix so the two can be told apart.
 * Resolve hands template text to ParameterPlaceholderSyntax, which calls Find for every bracketed
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SOLRONIX.Revit.Parameters;

namespace SOLRONIX.Revit.Parameters;

public sealed class ParameterPlaceholderCatalog
{
    /// <summary>
    /// Shared catalog with no suggestions, returned by Read for a null element or one that is no
    /// longer valid.
    /// </summary>
    public static readonly ParameterPlaceholderCatalog Empty = 
        new ParameterPlaceholderCatalog(new List<ParameterSuggestion>());
    private readonly Dictionary<string, ParameterSuggestion> _types;
    private readonly Dictionary<string, ParameterSuggestion> _instances;

    public IReadOnlyList<ParameterSuggestion> Suggestions { get; }

    private ParameterPlaceholderCatalog(List<ParameterSuggestion> suggestions)
    {
        // ToDictionary throws on a duplicate key, but ReadParameters adds each name at most once
        // per element, so each scope holds unique names.
        _types = suggestions
            .Where(p => p.IsType)
            .ToDictionary(p => p.Name, StringComparer.Ordinal);
        
        _instances = suggestions
            .Where(p => !p.IsType)
            .ToDictionary(p => p.Name, StringComparer.Ordinal);

        // Example: if both the type and the instance have "Length", their tokens become
        // "Type:Length" and "Instance:Length", while a name found in only one scope keeps its bare
        // name as token.
        foreach (ParameterSuggestion suggestion in suggestions)
        {
            if (_types.ContainsKey(suggestion.Name) && _instances.ContainsKey(suggestion.Name))
                suggestion.Token = (suggestion.IsType ? 
                    ParameterPlaceholderSyntax.TypePrefix : 
                    ParameterPlaceholderSyntax.InstancePrefix) + suggestion.Name;
        }

        // Sorted by name ignoring case in the current culture; for equal names the type entry
        // comes first, because true sorts above false in descending order.
        Suggestions = suggestions
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(p => p.IsType)
            .ToList()
            .AsReadOnly();
    }

    public static ParameterPlaceholderCatalog Read(Element? element)
    {
        List<ParameterSuggestion> suggestions = new List<ParameterSuggestion>();

        if (element == null || !element.IsValidObject)
            return Empty;

        // A type id that names no element yields null here, and ReadParameters then adds nothing
        // for the type.
        Element? type = element.Document.GetElement(element.GetTypeId());
        ReadParameters(type, true, suggestions);
        ReadParameters(element, false, suggestions);
        return new ParameterPlaceholderCatalog(suggestions);
    }

    private static void ReadParameters(
        Element? element, bool isType, List<ParameterSuggestion> result)
    {
        if (element == null)
            return;

        // Several parameters can share a definition name, so names are made distinct, and only the
        // first parameter GetParameters returns for each name supplies the value.
        IEnumerable<string> names = element.Parameters
            .Cast<Parameter>()
            .Select(p => p.Definition?.Name)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.Ordinal)!;

        foreach (string name in names)
        {
            Parameter? value = element.GetParameters(name).FirstOrDefault();
            if (value != null)
                result.Add(new ParameterSuggestion(name, 
                    ParameterHelper.GetParameterValueAsString(value, element.Document), isType));
        }
    }

    /// <summary>
    /// A bare name is looked up in types before instances, so a bare "Length" found in both scopes
    /// gives the type entry; prefixed names reach only their own scope.
    /// </summary>
    public ParameterSuggestion? Find(string name) => 
        ParameterPlaceholderSyntax.Find<ParameterSuggestion>(
            name,
            key => _types.TryGetValue(key, out ParameterSuggestion? found) ? found : null,
            key => _instances.TryGetValue(key, out ParameterSuggestion? found) ? found : null);

    /// <summary>
    /// Placeholders whose name is not found are left unchanged in the text.
    /// </summary>
    public string Resolve(string text) => ParameterPlaceholderSyntax.Resolve(
        text, name => Find(name)?.Value);
}

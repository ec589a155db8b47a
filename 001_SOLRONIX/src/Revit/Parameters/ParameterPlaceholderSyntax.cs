/*
 * Defines the bracket placeholder syntax and expands it. Find looks a name up by type first, then
 * by instance, and accepts a "Type:" or "Instance:" prefix to force one scope. Resolve replaces
 * each "[name]" with its looked-up value and recursively expands placeholders inside that value.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SOLRONIX.Revit.Parameters;

public static class ParameterPlaceholderSyntax
{
    public const string TypePrefix = "Type:";
    public const string InstancePrefix = "Instance:";

    /// <summary>
    /// Matches one bracketed name that holds no brackets itself, so in "[a[b]]" only "[b]" matches.
    /// </summary>
    public static readonly Regex Pattern = new(@"\[([^\[\]]*)\]");

    public static T? Find<T>(string name, Func<string, T?> typeLookup, 
        Func<string, T?> instanceLookup) where T : class
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        T? found = typeLookup(name) ?? instanceLookup(name);
        if (found != null)
            return found;

        // Only reached when the full name, prefix included, matched nothing; a prefix alone, such
        // as "Type:", is rejected by the length check.
        if (name.StartsWith(TypePrefix, StringComparison.Ordinal) && 
            name.Length > TypePrefix.Length)
            return typeLookup(name.Substring(TypePrefix.Length));
        
        if (name.StartsWith(InstancePrefix, StringComparison.Ordinal) && 
            name.Length > InstancePrefix.Length)
            return instanceLookup(name.Substring(InstancePrefix.Length));

        return null;
    }

    public static string Resolve(string? input, Func<string, string?> lookup) => 
        Resolve(input ?? string.Empty, lookup, 
            new HashSet<string>(StringComparer.Ordinal));

    private static string Resolve(string input, 
        Func<string, string?> lookup, HashSet<string> active) => 
        Pattern.Replace(input, match =>
        {
            string name = match.Groups[1].Value;
            // Names currently being expanded are in active; example: with A = "x[B]" and B =
            // "[A]", the text "[A]" becomes "x[CIRCULAR REFERENCE: A]".
            if (active.Contains(name))
                return "[CIRCULAR REFERENCE: " + name + "]";

            // Past 64 nested expansions the placeholder is left as written instead of being
            // expanded further.
            if (active.Count >= 64)
                return match.Value;

            string? replacement = lookup(name);
            if (replacement == null)
                return match.Value;

            active.Add(name);
            try
            {
                return Resolve(replacement, lookup, active);
            }
            finally
            {
                // Removing the name once its expansion is done lets the same name appear again in
                // sibling placeholders, such as "[A] [A]", without being reported as circular.
                active.Remove(name);
            }
        });
}

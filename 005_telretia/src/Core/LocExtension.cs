/*
 * Brings translated text to XAML and to code. LocExtension resolves its Key, with optional Args,
 * when the markup is loaded, and the Translate extension methods pass a key straight to
 * i18n.GetString.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Windows.Markup;

namespace telretia.Core;

[MarkupExtensionReturnType(typeof(string))]
public class LocExtension : MarkupExtension
{
    public string Key { get; }
    public object[]? Args { get; set; }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        try
        {
            return i18n.GetString(Key, Args ?? Array.Empty<object>());
        }
        catch
        {
            // A failed lookup shows the bracketed key on screen instead of failing the XAML load.
            return $"[{Key}]";
        }
    }
}

[DebuggerStepThrough]
internal static class StringTranslationExtensions
{
    public static string Translate(this string key)
        => i18n.GetString(key);

    public static string Translate(this string key, params object[] args)
        => i18n.GetString(key, args);
}

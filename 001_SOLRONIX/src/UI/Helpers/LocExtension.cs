/*
 * A markup extension that puts a localized string into window markup. The string is looked up once
 * by key, with optional format arguments, when the markup is parsed.
 */
using System;
using System.Windows.Markup;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.UI.Helpers
{
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public string Key { get; }       
        public object[] Args { get; set; }

        public bool SingleLine { get; set; } = false;

        public LocExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                string result = LocalizationService.GetString(Key, Args ?? Array.Empty<object>());
                return SingleLine ? result.Replace("\n", " ") : result;
            }
            catch
            {
                // Any lookup or formatting failure shows the key in brackets, for example
                // "[Btn_Ok]", so the window still loads.
                return $"[{Key}]";
            }
        }
    }
}

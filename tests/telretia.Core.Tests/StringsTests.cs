/*
 * Checks the string tables in two ways: by looking keys up through i18n and through the runtime's
 * GetString, and by scanning the repository's source with regular expressions. One scan checks
 * ribbon panel titles for duplicates, and the other compares each text's placeholders with the
 * values its callers pass. RepoRoot locates the checkout for both scans, and CountArguments counts
 * a call's values by tracking bracket depth character by character.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using telretia.Core;
using Xunit;

namespace telretia.Core.Tests
{
    public class StringsTests
    {
        [Fact]
        public void EmbeddedEnglishTextIsFoundAndUnknownKeysGiveNullToTheLoader()
        {
            i18n.Initialize();
            Assert.Equal("Update", i18n.GetString("Update_Title"));
            // i18n gives an unknown key back in brackets, while the runtime's GetString gives null
            // instead.
            Assert.Equal("[No_Such_Key]", i18n.GetString("No_Such_Key"));

            var runtime = new TelretiaRuntime();
            Assert.Equal("Live development", runtime.GetString("LiveReload_Panel"));
            Assert.Null(runtime.GetString("No_Such_Key"));
        }

        static string RepoRoot()
        {
            // Walks up through the parent folders until one holds telretia.sln.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "telretia.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        // Revit refuses a second panel of the same title on one tab, and the ribbon's start stops there.
        [Fact]
        public void RibbonPanelsOfTheTabHaveDistinctTitles()
        {
            // Group 1 takes the key from the i18n.GetString("Key") form and group 2 from the
            // "Key".Translate() form.
            var keys = Directory.GetFiles(Path.Combine(RepoRoot(), "005_telretia/src/UI/Ribbon"), "*.cs")
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"PanelName\s*=\s*(?:i18n\.GetString\(""([\w.]+)""\)|""([\w.]+)""\.Translate\(\))").Cast<Match>())
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).ToList();
            var titles = keys.Select(key => i18n.GetString(key)).ToList();
            // Requiring more than ten keys stops a pattern that matches nothing from passing the
            // distinct check on an empty list.
            Assert.True(keys.Count > 10);
            // Titles are compared case-insensitively, so two titles differing only in case count
            // as duplicates.
            Assert.Equal(titles.Count, titles.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }

        // Each text holds as many placeholders as its callers pass values; otherwise i18n shows its error text.
        [Fact]
        public void PlaceholdersOfEachTextMatchTheValuesItsCallersPass()
        {
            string root = RepoRoot();
            // The project file links source files from 003_telretia by relative path; the regex
            // captures each link's folder and file name.
            var project = File.ReadAllText(Path.Combine(root, "005_telretia/telretia.csproj"));
            var files = new[] { "004_telretiaCore", "005_telretia", "006_telretiaModulesDocumentEditHisto" }
                .SelectMany(dir => Directory.GetFiles(Path.Combine(root, dir), "*.cs", SearchOption.AllDirectories))
                .Where(file => !file.Contains("/obj/") && !file.Contains("/bin/"))
                .Concat(Regex.Matches(project, @"\.\./(003_telretia/[^"";]+/)([^""/;]+\.cs)").Cast<Match>()
                    .SelectMany(match => Directory.GetFiles(Path.Combine(root, match.Groups[1].Value), match.Groups[2].Value)));
            // The lookbehind skips interpolated strings and longer identifiers ending in these
            // names. The lookahead for , or ) is not consumed.
            var call = new Regex(@"(?<![$\w])(?:i18n\.GetString\(|GetOptionalString\(|Translate\()\s*""([\w.]+)""\s*(?=[,)])|(?<![$\w])""([\w.]+)""\.Translate\(");
            var faults = files.SelectMany(file =>
            {
                string text = File.ReadAllText(file);
                return call.Matches(text).Cast<Match>().Select(match =>
                {
                    string key = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                    // For group 1 this index lands on the , or ) left by the lookahead; for group
                    // 2 it lands just inside Translate's parenthesis.
                    int start = match.Index + match.Length;
                    // A comma after the key means values follow, so counting starts past it; for
                    // example, i18n.GetString("K", a, b) gives 2.
                    int values = match.Groups[1].Success ? (text[start] == ',' ? CountArguments(text, start + 1) : 0) : CountArguments(text, start);
                    // Only distinct placeholders are counted, so "{0} and {0}" counts as one.
                    int placeholders = Regex.Matches(i18n.GetFormatString(key), @"\{(\d+)\}").Cast<Match>().Select(m => m.Value).Distinct().Count();
                    return placeholders == values ? null : $"{Path.GetFileName(file)}: {key} has {placeholders}, gets {values}";
                });
            }).Where(fault => fault != null).ToList();
            Assert.True(faults.Count == 0, string.Join("\n", faults));
        }

        // Top-level arguments up to the call's closing parenthesis; a lone [a, b] is spread as params.
        static int CountArguments(string text, int index)
        {
            // depth tracks bracket nesting and count the top-level arguments. inner counts the
            // elements of an array literal that opens the argument, any marks that the current
            // argument has content, and spread marks that it began with '['.
            int depth = 0, count = 0, inner = 0;
            bool any = false, spread = false;
            for (; ; index++)
            {
                char c = text[index];
                // A quoted literal is skipped up to its closing quote, and each backslash jumps
                // one extra character, so commas and brackets inside strings are not counted.
                if (c == '"' || c == '\'')
                {
                    while (text[++index] != c) if (text[index] == '\\') index++;
                    any = true;
                }
                else if ("([{".IndexOf(c) >= 0) { if (depth == 0 && c == '[' && !any) { spread = true; inner = 1; } depth++; any = true; }
                else if (")]}".IndexOf(c) >= 0) { if (depth-- == 0) break; }
                else if (c == ',' && depth == 0) { count++; any = false; spread = false; }
                else if (c == ',' && depth == 1 && spread) inner++;
                else if (!char.IsWhiteSpace(c)) any = true;
            }
            // The last argument counts only if it has content, so an empty "()" gives 0.
            if (any) count++;
            // For Translate([a, b]), the '[' sets spread and inner to 1, and the comma inside it
            // raises inner to 2, so the result is 2.
            return count == 1 && spread ? inner : count;
        }
    }
}

/*
 * Ranks and filters component-type choices for a selected piping element. GetSuggestions scores
 * each choice with hard rules first (a pipe matches PIPE or PIPE-FIXED, a flex pipe matches
 * MISC-COMPONENT, and the connector count must be supported). It then adds a large bonus when the
 * element's fitting kind maps to the component name. Finally it adds a text score from comparing
 * the component's search strings with the element's name word by word, using exact, prefix/suffix
 * and bounded Damerau-Levenshtein matches. All text goes through NormalizeSearchText first, so
 * comparisons are lowercase and free of punctuation. FilterChoices and ExcludeSuggestedChoices
 * serve a free-text list shown beside the suggestions, and the class holds no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Models.Selection;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class ComponentSelectionSearchService
    {

        /// <summary>
        /// Added when IsPartTypeMatch holds. An exactly matched word scores 1,000,000, so a
        /// part-type match outranks text matches unless a search string has about a hundred exactly
        /// matched words.
        /// </summary>
        private const int PartTypeMatchScore = 100_000_000;
        /// <summary>
        /// Returns only choices with a positive score, highest first, with ties broken by key
        /// ignoring case. Once any choice matches the part type, the others are dropped except
        /// those scored int.MaxValue by the pipe and flex-pipe rules. Example: for part type
        /// "Elbow", ELBOW and names starting with "ELBOW-" stay, while a TEE whose search string
        /// matched the element name is removed.
        /// </summary>
        public static List<ComponentSelectionChoice> GetSuggestions(
            IEnumerable<ComponentSelectionChoice> componentChoices,
            string elementSearchText,
            int? connectorCount,
            bool selectedElementIsPipe,
            string selectedElementPartType,
            bool selectedElementIsFlexPipe = false)
        {
            var suggestionResults = componentChoices
                .Select(choice =>
                {
                    // A choice whose Item is not a ComponentType yields null here and always
                    // scores 0, so it never appears among the suggestions.
                    var component = choice.Item as ComponentType;
                    var isPartTypeMatch = IsPartTypeMatch(component?.Name, selectedElementPartType);

                    return (
                        Choice: choice,
                        IsPartTypeMatch: isPartTypeMatch,
                        Score: GetSuggestionScore(
                            component,
                            elementSearchText,
                            connectorCount,
                            selectedElementIsPipe,
                            selectedElementIsFlexPipe,
                            isPartTypeMatch
                        )
                    );
                })
                .Where(result => result.Score > 0)
                .ToList();
            // Computed after the zero-score filter, so only choices that also pass the
            // connector-count check count as part-type matches.
            var hasPartTypeMatches = suggestionResults.Any(result => result.IsPartTypeMatch);

            return suggestionResults
                .Where(result => !hasPartTypeMatches || result.IsPartTypeMatch || result.Score == int.MaxValue)
                .OrderByDescending(result => result.Score)
                .ThenBy(result => result.Choice.Key, StringComparer.OrdinalIgnoreCase)
                .Select(result => result.Choice)
                .ToList();
        }

        /// <summary>
        /// Matches by substring on normalized text, using Key when SearchText is null. A null,
        /// blank or punctuation-only search normalizes to the empty string, which every choice
        /// contains, so all choices are returned.
        /// </summary>
        public static List<ComponentSelectionChoice> FilterChoices(
            IEnumerable<ComponentSelectionChoice> choices,
            string searchText)
        {
            var normalizedSearchText = NormalizeSearchText(searchText);

            return choices
                .Where(choice => NormalizeSearchText(choice.SearchText ?? choice.Key).Contains(normalizedSearchText))
                .ToList();
        }

        public static List<ComponentSelectionChoice> ExcludeSuggestedChoices(
            IEnumerable<ComponentSelectionChoice> choices,
            IEnumerable<ComponentSelectionChoice> suggestedChoices)
        {
            // Compares by Item rather than by choice, so a different choice wrapping the same Item
            // is excluded too; equality is that of the Item's own type.
            var suggestedItems = new HashSet<object>(suggestedChoices.Select(choice => choice.Item));

            return choices
                .Where(choice => !suggestedItems.Contains(choice.Item))
                .ToList();
        }

        /// <summary>
        /// Only the names PIPE and PIPE-FIXED count, ignoring case, and the connector count is not
        /// checked for them.
        /// </summary>
        internal static bool IsPipeMatch(ComponentType component, bool selectedElementIsPipe)
        {
            return selectedElementIsPipe && component != null && (
                string.Equals(component.Name, "PIPE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(component.Name, "PIPE-FIXED", StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// Order matters here. The pipe rule runs before the connector check, so PIPE wins for a
        /// pipe whatever its connector count. The flex-pipe rule runs after it, so MISC-COMPONENT
        /// must still support the count. A return of 0 rejects the choice.
        /// </summary>
        private static int GetSuggestionScore(
            ComponentType component,
            string elementSearchText,
            int? connectorCount,
            bool selectedElementIsPipe,
            bool selectedElementIsFlexPipe,
            bool isPartTypeMatch)
        {
            if (IsPipeMatch(component, selectedElementIsPipe))
            {
                return int.MaxValue;
            }

            // An unknown connector count rejects every component except a pipe match from the rule
            // above.
            if (component == null || !connectorCount.HasValue || !component.SupportsConnectorCount(connectorCount.Value))
            {
                return 0;
            }

            if (
                selectedElementIsFlexPipe &&
                string.Equals(component.Name, "MISC-COMPONENT", StringComparison.OrdinalIgnoreCase)
            )
            {
                return int.MaxValue;
            }

            var score = isPartTypeMatch ? PartTypeMatchScore : 0;

            // With no element name, only the part-type bonus remains, so components that don't
            // match the part type score 0 and are dropped.
            if (string.IsNullOrWhiteSpace(elementSearchText))
            {
                return score;
            }

            var normalizedElementText = NormalizeSearchText(elementSearchText);
            var elementWords = normalizedElementText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Takes the best single search string rather than a sum, so having many search strings
            // adds nothing by itself. A component with no usable strings gets 0.
            var matchingScore = (component.SearchStrings ?? Enumerable.Empty<string>())
                .Where(searchString => !string.IsNullOrWhiteSpace(searchString))
                .Select(NormalizeSearchText)
                .Select(searchString => new
                {
                    Text = searchString,
                    Words = searchString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                })
                .Select(searchString => GetSearchStringScore(searchString.Text, searchString.Words, normalizedElementText, elementWords))
                .DefaultIfEmpty(0)
                .Max();

            return score + matchingScore;
        }

        private static bool IsPartTypeMatch(string componentTypeName, string partTypeName)
        {
            if (string.IsNullOrWhiteSpace(componentTypeName) || string.IsNullOrWhiteSpace(partTypeName))
            {
                return false;
            }

            // Maps the fitting kind onto a base component name, and unmapped kinds never match.
            // Example: TapAdjustable gives OLET, which matches "OLET" or "OLET-…" but not "OLETS".
            var expectedComponentName = partTypeName switch
            {
                "Elbow" => "ELBOW",
                "Tee" or "LateralTee" => "TEE",
                "Transition" => "REDUCER",
                "Cross" or "LateralCross" => "CROSS",
                "Cap" or "EndCap" => "CAP",
                "TapPerpendicular" or "TapAdjustable" or "SpudPerpendicular" or "SpudAdjustable" => "OLET",
                "Union" => "UNION",
                "ValveBreaksInto" or "ValveNormal" => "VALVE",
                "PipeFlange" => "FLANGE",
                "PipeMechanicalCoupling" => "COUPLING",
                _ => null
            };

            return expectedComponentName != null &&
                   (componentTypeName.Equals(expectedComponentName, StringComparison.OrdinalIgnoreCase) ||
                    componentTypeName.StartsWith(expectedComponentName + "-", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every word of the search string must match some element word, otherwise the result is 0.
        /// Example: "ball valve" against "ball valve dn50" gives 1,000,000 per exact word, plus 2 ×
        /// 1000 for two words, plus 500 because the whole phrase appears, plus 10 for its length,
        /// for a total of 2,002,510.
        /// </summary>
        private static int GetSearchStringScore(
            string searchText,
            string[] searchWords,
            string normalizedElementText,
            string[] elementWords)
        {
            if (searchWords.Length == 0)
            {
                return 0;
            }

            var wordScores = searchWords
                .Select(searchWord => elementWords
                    .Select(elementWord => GetWordMatchScore(searchWord, elementWord))
                    .DefaultIfEmpty(0)
                    .Max())
                .ToArray();

            if (wordScores.Any(score => score == 0))
            {
                return 0;
            }

            var phraseBonus = normalizedElementText.Contains(searchText) ? 500 : 0;
            return wordScores.Sum() + (searchWords.Length * 1000) + phraseBonus + searchText.Length;
        }

        /// <summary>
        /// There are three tiers: 1,000,000 for equal words, 100,000 when the element word starts
        /// or ends with the search word, and 10,000 for a near miss. Example: "flange" (6
        /// characters) allows one edit, so "flnage" matches through one transposition; "valve"
        /// against "valves" reaches the prefix tier first.
        /// </summary>
        private static int GetWordMatchScore(string searchWord, string elementWord)
        {
            if (elementWord == searchWord)
            {
                return 1_000_000;
            }

            if (elementWord.StartsWith(searchWord, StringComparison.Ordinal) ||
                elementWord.EndsWith(searchWord, StringComparison.Ordinal))
            {
                return 100_000;
            }

            // Search words shorter than four characters get no fuzzy match, because a single edit
            // would make most short words match.
            if (searchWord.Length < 4)
            {
                return 0;
            }

            var maximumDistance = searchWord.Length <= 6 ? 1 : 2;
            var distance = DamerauLevenshteinDistance(searchWord, elementWord, maximumDistance);
            if (distance > maximumDistance)
            {
                return 0;
            }

            return 10_000;
        }

        /// <summary>
        /// Computes the distance with adjacent transpositions costing 1, using a full matrix. It
        /// returns maximumDistance + 1 as soon as the result must exceed the limit, so callers
        /// should only compare the result against maximumDistance.
        /// </summary>
        private static int DamerauLevenshteinDistance(string source, string target, int maximumDistance)
        {
            // The length gap is a lower bound on the distance, so larger gaps are rejected before
            // the matrix is built.
            if (Math.Abs(source.Length - target.Length) > maximumDistance)
            {
                return maximumDistance + 1;
            }

            var distances = new int[source.Length + 1, target.Length + 1];

            for (var sourceIndex = 0; sourceIndex <= source.Length; sourceIndex++)
            {
                distances[sourceIndex, 0] = sourceIndex;
            }

            for (var targetIndex = 0; targetIndex <= target.Length; targetIndex++)
            {
                distances[0, targetIndex] = targetIndex;
            }

            for (var sourceIndex = 1; sourceIndex <= source.Length; sourceIndex++)
            {
                var rowMinimum = int.MaxValue;

                for (var targetIndex = 1; targetIndex <= target.Length; targetIndex++)
                {
                    var substitutionCost = source[sourceIndex - 1] == target[targetIndex - 1] ? 0 : 1;
                    var current = Math.Min(
                        Math.Min(
                            distances[sourceIndex - 1, targetIndex] + 1,
                            distances[sourceIndex, targetIndex - 1] + 1
                        ),
                        distances[sourceIndex - 1, targetIndex - 1] + substitutionCost
                    );

                    // Handles a swap of adjacent characters: "ab" against "ba" costs 1 here
                    // instead of 2.
                    if (sourceIndex > 1 &&
                        targetIndex > 1 &&
                        source[sourceIndex - 1] == target[targetIndex - 2] &&
                        source[sourceIndex - 2] == target[targetIndex - 1])
                    {
                        current = Math.Min(current, distances[sourceIndex - 2, targetIndex - 2] + 1);
                    }

                    distances[sourceIndex, targetIndex] = current;
                    rowMinimum = Math.Min(rowMinimum, current);
                }

                // Later rows build only on this row and the one before it, so once every entry in
                // this row exceeds the limit, the final distance must exceed it too.
                if (rowMinimum > maximumDistance)
                {
                    return maximumDistance + 1;
                }
            }

            return distances[source.Length, target.Length];
        }

        /// <summary>
        /// Lowercases the text, keeps letters and digits, and collapses each run of other
        /// characters into one space, trimmed at both ends. Example: "Elbow_90°-DN50" becomes
        /// "elbow 90 dn50". Null or blank input gives the empty string.
        /// </summary>
        private static string NormalizeSearchText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            var previousWasSeparator = false;

            foreach (var character in value.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(character);
                    previousWasSeparator = false;
                    continue;
                }

                if (!previousWasSeparator)
                {
                    builder.Append(' ');
                    previousWasSeparator = true;
                }
            }

            return builder.ToString().Trim();
        }
    }
}

/*
 * Converts end-connection profiles to and from numbered entries in a string mapping, and builds a
 * one-line summary of them. The keys are END-CONNECTION-1, END-CONNECTION-2 and so on. Each value
 * holds the end type and an optional gender joined by '|'. ReadAndRemove takes these entries out
 * of the mapping, leaving the rest for other handling, and Write puts them back in a fixed sorted
 * order.
 */
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Infrastructure.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class EndConnectionMapping
    {
        private const string KeyPrefix = "END-CONNECTION-";
        private const char ValueSeparator = '|';

        public static List<EndConnectionProfile> ReadAndRemove(
            IDictionary<string, string>? mapping)
        {
            if (mapping == null)
            {
                return new List<EndConnectionProfile>();
            }

            // Only keys that carry the prefix, in any case, and a positive whole-number suffix are
            // taken, ordered numerically, so END-CONNECTION-10 comes after END-CONNECTION-2.
            var entries = mapping
                .Where(entry => TryGetIndex(entry.Key, out _))
                .Select(entry => new
                {
                    entry.Key,
                    entry.Value,
                    Index = GetIndex(entry.Key)
                })
                .Where(entry => entry.Index >= 0)
                .OrderBy(entry => entry.Index)
                .ToList();

            // Entries are collected into a list before removal because the dictionary cannot
            // change while a query over it is still being enumerated.
            foreach (var entry in entries)
            {
                mapping.Remove(entry.Key);
            }

            // Blank values are removed from the mapping but produce no profile, so the result can
            // be shorter than the number of keys read.
            return entries
                .Select(entry => Parse(entry.Value))
                .Where(profile => profile != null)
                .ToList();
        }

        public static void Write(
            IDictionary<string, string>? mapping,
            IEnumerable<EndConnectionProfile>? profiles)
        {
            if (mapping == null || profiles == null)
            {
                return;
            }

            // Sorting by end type and then gender, ignoring case, writes the same keys for the
            // same profiles whatever the input order: ('FL', null) and ('A', MALE) become
            // END-CONNECTION-1 = A|MALE and END-CONNECTION-2 = FL.
            var sorted = profiles
                .Where(profile => profile != null)
                .Select(profile => profile.Clone())
                .OrderBy(
                    profile => profile.EndType,
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(
                    profile => profile.Gender,
                    StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (var index = 0; index < sorted.Count; index++)
            {
                var profile = sorted[index];
                // A none profile is stored as a lone separator, which is not blank, so
                // ReadAndRemove reads it back as an entry instead of dropping it.
                var value = profile.IsNone
                    ? ValueSeparator.ToString()
                    : string.IsNullOrEmpty(profile.Gender)
                        ? profile.EndType
                        : profile.EndType + ValueSeparator + profile.Gender;

                mapping[KeyPrefix + (index + 1)] = value;
            }
        }

        public static string BuildSummary(
            IEnumerable<EndConnectionProfile>? profiles)
        {
            if (profiles == null)
            {
                return string.Empty;
            }

            // Profiles are grouped by display text, ignoring case, with none profiles under the
            // localized label, and then sorted; a group of three shows as its text followed by ×
            // 3, and a single profile shows as its text alone.
            return string.Join(
                ", ",
                profiles
                    .Where(profile => profile != null)
                    .GroupBy(
                        profile => profile.IsNone
                            ? LocalizationService.GetString(
                                "Label_NoEndConnectionsChoice")
                            : profile.DisplayText,
                        StringComparer.OrdinalIgnoreCase)
                    .OrderBy(
                        group => group.Key,
                        StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Count() > 1
                        ? $"{group.Key} × {group.Count()}"
                        : group.Key));
        }

        private static EndConnectionProfile? Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // The value is split at the first separator only, so any further '|' stays in the
            // gender part; a value without a separator gives a null gender.
            var tokens = value.Split(new[] { ValueSeparator }, 2);
            return new EndConnectionProfile(
                tokens[0],
                tokens.Length > 1 ? tokens[1] : null);
        }

        private static bool TryGetIndex(string? key, out int index)
        {
            index = -1;

            if (string.IsNullOrWhiteSpace(key)
                || !key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Zero, negative and non-numeric suffixes fail, so the indexes read back start at 1,
            // like the ones Write produces.
            return int.TryParse(
                key.Substring(KeyPrefix.Length),
                out index)
                && index > 0;
        }

        private static int GetIndex(string? key)
        {
            return TryGetIndex(key, out var index)
                ? index
                : -1;
        }
    }
}

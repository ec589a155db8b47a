/*
 * Determines which end-connection profile, an end type plus a gender, applies to each connector,
 * and reports where neighbouring profiles disagree. Configured profiles are listed per element
 * without saying which connector they belong to, so non-pipe components are solved as an
 * assignment against their neighbours. Pipes have no configuration and then inherit mirrored
 * profiles from what they touch. Results are stored in the export context, keyed by owner unique
 * id and connector id, where the point writer and weld builder read them. A final pass flags every
 * incompatible pair that both sides have resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;

namespace SOLRONIX.Export.Pcf
{
    public static partial class PcfBuilder
    {
        /// <summary>
        /// Cap on the complete assignments collected per element. Reaching it switches the element
        /// to its per-connector domains and marks the result ambiguous.
        /// </summary>
        private const int MaximumEndConnectionSolutions = 4096;

        /// <summary>
        /// Non-pipe components are resolved first so that pipe propagation can mirror their
        /// results. Pipes are then filled in by ResolvePipeEndConnections, which adds no results of
        /// its own.
        /// </summary>
        private static List<ParsingResult> ResolveAllEndConnections(IEnumerable<Element> elements)
        {
            List<Element> exportedElements = (elements ?? Enumerable.Empty<Element>()).Where(element => element != null).ToList();
            List<ParsingResult> results = new List<ParsingResult>();
            foreach (Element element in exportedElements.Where(element => !HasComponentType(element, "PIPE")))
            {
                results.AddRange(ResolveEndConnections(element, GetElementMapping(element)));
            }

            ResolvePipeEndConnections(exportedElements.Where(element => HasComponentType(element, "PIPE")).ToList());
            return results;
        }

        /// <summary>
        /// Propagates profiles into pipe ends pass by pass until a pass changes nothing. A pass
        /// that changes something resolves at least one more connector, so the total number of pipe
        /// end connectors bounds the passes. A line of pipes after a fitting may take one pass per
        /// pipe, depending on visiting order.
        /// </summary>
        private static void ResolvePipeEndConnections(IReadOnlyCollection<Element> pipeElements)
        {
            if (pipeElements == null || pipeElements.Count == 0)
            {
                return;
            }

            using PerformanceLog.DetailMeasurement total = PerformanceLog.MeasureDetail(
                "End connections: propagate pipe profiles total");
            int maximumPasses = pipeElements.Sum(element => GetPcfEndConnectors(element).Count);
            for (int pass = 0; pass < maximumPasses; pass++)
            {
                PerformanceLog.CountDetail("End connections: pipe profile passes");
                bool changed = false;
                foreach (Element pipeElement in pipeElements)
                {
                    foreach (Connector connector in GetPcfEndConnectors(pipeElement))
                    {
                        // Connectors that already have a profile keep it; propagation never
                        // overwrites.
                        if (GetResolvedEndConnection(connector) != null)
                        {
                            continue;
                        }

                        // Each neighbour offers its resolved profile, or else the common profile
                        // of its configured ones, turned into the mating profile. Neighbours with
                        // nothing known offer nothing.
                        List<EndConnectionProfile> profiles = GetEndConnectionReferences(connector)
                            .Select(reference =>
                            {
                                EndConnectionProfile referenceProfile = GetResolvedEndConnection(reference)
                                    ?? GetCommonEndConnectionProfile(GetConfiguredEndConnections(
                                        reference.Owner));
                                return CreateMatchingPipeProfile(referenceProfile);
                            })
                            .Where(profile => profile != null)
                            .ToList();
                        // All offers must share an end type. If they don't, or there are none, the
                        // connector stays unresolved for this pass and may be resolved in a later
                        // one.
                        EndConnectionProfile commonProfile = GetCommonEndConnectionProfile(profiles);
                        if (commonProfile != null)
                        {
                            SetResolvedEndConnection(connector, commonProfile);
                            changed = true;
                        }
                    }
                }

                if (!changed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Mirrors a neighbour's profile: same end type, opposite gender. A gender other than MALE
        /// or FEMALE becomes no gender, and a missing profile or blank end type gives null.
        /// </summary>
        private static EndConnectionProfile CreateMatchingPipeProfile(
            EndConnectionProfile connectedProfile)
        {
            if (connectedProfile == null || string.IsNullOrWhiteSpace(connectedProfile.EndType))
            {
                return null;
            }

            string gender = null;
            if (string.Equals(connectedProfile.Gender, "MALE", StringComparison.OrdinalIgnoreCase))
            {
                gender = "FEMALE";
            }
            else if (string.Equals(connectedProfile.Gender, "FEMALE", StringComparison.OrdinalIgnoreCase))
            {
                gender = "MALE";
            }

            return new EndConnectionProfile(connectedProfile.EndType, gender);
        }

        /// <summary>
        /// Assigns configured profiles to a component's end connectors and returns warnings for
        /// missing, mismatching or ambiguous configurations.
        /// </summary>
        private static List<ParsingResult> ResolveEndConnections(
            Element element,
            IDictionary<string, string> elementValues)
        {
            using PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail(
                "End connections: resolve component profiles without prior mapping access");
            List<ParsingResult> results = new List<ParsingResult>();
            List<Connector> connectors = GetEndConnectors(element);
            if (connectors.Count == 0)
            {
                return results;
            }

            List<EndConnectionProfile> configuredProfiles =
                ReadConfiguredEndConnections(elementValues);
            // A configuration without exactly one profile per end connector can't be assigned. The
            // element is left unresolved and gets a warning.
            if (configuredProfiles.Count != connectors.Count)
            {
                results.Add(new ParsingResult(
                    ParsingErrorType.Warning,
                    element,
                    LocalizationService.GetString("Warning_Message_EndConnectionsMissing")));
                return results;
            }

            // Profiles are grouped by their key: distinctProfiles holds one copy per key, and
            // remainingCounts holds how often each key was configured. For FL, BW and BW, that is
            // two keys with counts 1 and 2.
            Dictionary<string, EndConnectionProfile> distinctProfiles = configuredProfiles
                .GroupBy(GetEndConnectionProfileKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Clone(),
                    StringComparer.Ordinal);
            Dictionary<string, int> remainingCounts = configuredProfiles
                .GroupBy(GetEndConnectionProfileKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            // With a single distinct profile, every connector gets it without a search.
            // Incompatibility with neighbours only adds a warning and does not undo the
            // assignment.
            if (distinctProfiles.Count == 1)
            {
                EndConnectionProfile profile = distinctProfiles.Values.First();
                foreach (Connector connector in connectors)
                {
                    SetResolvedEndConnection(connector, profile);
                }

                if (connectors.Any(connector => !IsCompatibleWithKnownConnections(
                    connector, profile)))
                {
                    results.Add(new ParsingResult(
                        ParsingErrorType.Warning,
                        element,
                        LocalizationService.GetString("Warning_Message_EndConnectionsMismatch")));
                }

                return results;
            }

            // A connector's domain holds the keys compatible with everything known about its
            // neighbours. A connector without known neighbours may take any key.
            List<HashSet<string>> domains = connectors.Select(connector =>
                distinctProfiles
                    .Where(profile => IsCompatibleWithKnownConnections(connector, profile.Value))
                    .Select(profile => profile.Key)
                    .ToHashSet(StringComparer.Ordinal))
                .ToList();
            ConstrainOpenFlangeEndConnections(element, connectors, configuredProfiles, domains);
            List<string[]> solutions = new List<string[]>();
            string[] current = new string[connectors.Count];
            bool searchWasLimited = false;
            using (PerformanceLog.MeasureDetail(
                "End connections: compute profile combinations"))
            {
                FindEndConnectionSolutions(
                    domains,
                    remainingCounts,
                    current,
                    0,
                    solutions,
                    ref searchWasLimited);
            }

            if (searchWasLimited)
            {
                PerformanceLog.CountDetail("End connections: combination search limited");
            }

            // No assignment fits the counts and domains, so nothing is resolved for this element.
            if (solutions.Count == 0)
            {
                results.Add(new ParsingResult(
                    ParsingErrorType.Warning,
                    element,
                    LocalizationService.GetString("Warning_Message_EndConnectionsMismatch")));
                return results;
            }

            bool ambiguous = searchWasLimited;
            for (int connectorIndex = 0; connectorIndex < connectors.Count; connectorIndex++)
            {
                // The profiles a connector takes across all solutions are merged. If they differ
                // in end type, the connector stays unresolved; if only the gender differs, it is
                // resolved without gender. Example: a fitting configured FL and BW whose ends
                // touch nothing known has solutions [FL, BW] and [BW, FL], so neither end is
                // resolved and a warning is added.
                List<EndConnectionProfile> possibleProfiles = solutions
                    .Select(solution => solution[connectorIndex])
                    .Distinct(StringComparer.Ordinal)
                    .Select(key => distinctProfiles[key]).ToList();
                // When the search was cut off, the stored solutions are incomplete, so the whole
                // domain is used instead.
                if (searchWasLimited)
                {
                    possibleProfiles = domains[connectorIndex]
                        .Select(key => distinctProfiles[key]).ToList();
                }

                EndConnectionProfile commonProfile = GetCommonEndConnectionProfile(possibleProfiles);
                if (commonProfile != null)
                {
                    SetResolvedEndConnection(connectors[connectorIndex], commonProfile);
                }

                // More than one possible profile for any connector makes the element ambiguous,
                // even if a merged profile was stored.
                if (possibleProfiles.Count != 1)
                {
                    ambiguous = true;
                }
            }

            if (ambiguous)
            {
                results.Add(new ParsingResult(
                    ParsingErrorType.Warning,
                    element,
                    LocalizationService.GetString("Warning_Message_EndConnectionsAmbiguous")));
            }

            return results;
        }

        /// <summary>
        /// Handles a two-ended flange configured with one FL profile and one weld-type profile. The
        /// side that touches only pipes is pinned to the weld profile, and the untouched side to
        /// FL. Pipe neighbours have no configured profiles at this stage, so without this both
        /// orders would fit. Nothing changes when both sides or neither side are connected, or when
        /// a neighbour is not a pipe.
        /// </summary>
        private static void ConstrainOpenFlangeEndConnections(
            Element element,
            IReadOnlyList<Connector> connectors,
            IReadOnlyList<EndConnectionProfile> profiles,
            IReadOnlyList<HashSet<string>> domains)
        {
            if (!HasComponentType(element, "FLANGE") || connectors.Count != 2
                || profiles.Count != 2)
            {
                return;
            }

            EndConnectionProfile flangeProfile = profiles.FirstOrDefault(profile =>
                profile.EndType == "FL");
            EndConnectionProfile pipeProfile = profiles.FirstOrDefault(profile =>
                profile.EndType == "BW" || profile.EndType == "WN" || profile.EndType == "SW");
            if (flangeProfile == null || pipeProfile == null)
            {
                return;
            }

            List<Connector>[] connectedReferences = connectors
                .Select(connector => GetEndConnectionReferences(connector).ToList()).ToArray();
            for (int index = 0; index < connectors.Count; index++)
            {
                int otherIndex = 1 - index;
                if (connectedReferences[otherIndex].Count != 0 || connectedReferences[index].Count == 0)
                {
                    continue;
                }

                if (!connectedReferences[index].All(reference => HasComponentType(
                    reference.Owner, "PIPE")))
                {
                    continue;
                }

                domains[index].IntersectWith(new[] { GetEndConnectionProfileKey(pipeProfile) });
                domains[otherIndex].IntersectWith(new[] { GetEndConnectionProfileKey(flangeProfile) });
                return;
            }
        }

        /// <summary>
        /// Depth-first search that assigns one key per connector from its domain, using each key no
        /// more often than it was configured. remainingCounts is decreased before recursing and
        /// restored afterwards, so it holds its starting values once the search returns. No more
        /// solutions are added once MaximumEndConnectionSolutions are stored.
        /// </summary>
        private static void FindEndConnectionSolutions(
            IReadOnlyList<HashSet<string>> domains,
            Dictionary<string, int> remainingCounts,
            string[] current,
            int connectorIndex,
            List<string[]> solutions,
            ref bool searchWasLimited)
        {
            if (solutions.Count >= MaximumEndConnectionSolutions)
            {
                searchWasLimited = true;
                return;
            }

            if (connectorIndex >= domains.Count)
            {
                solutions.Add((string[])current.Clone());
                return;
            }

            foreach (string key in domains[connectorIndex])
            {
                if (!remainingCounts.TryGetValue(key, out int remaining) || remaining <= 0)
                {
                    continue;
                }

                current[connectorIndex] = key;
                remainingCounts[key] = remaining - 1;
                FindEndConnectionSolutions(
                    domains,
                    remainingCounts,
                    current,
                    connectorIndex + 1,
                    solutions,
                    ref searchWasLimited);
                remainingCounts[key] = remaining;
                // Once the cap is reached, every level returns at once instead of trying its
                // remaining keys.
                if (searchWasLimited)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Split points carry no profile, so their connectors are not treated as neighbours when
        /// profiles are chosen or compared.
        /// </summary>
        private static IEnumerable<Connector> GetEndConnectionReferences(Connector connector)
        {
            return GetPhysicalReferences(connector)
                .Where(reference => !SplitPointClassifier.IsSplitPoint(reference.Owner));
        }

        private static bool IsCompatibleWithKnownConnections(
            Connector connector,
            EndConnectionProfile profile)
        {
            using PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail(
                "End connections: read and compare known neighbor profiles");
            // A neighbour contributes its resolved profile if it has one, otherwise all of its
            // configured profiles, because it is not known which of those faces this connector.
            // Neighbours with neither are ignored.
            List<List<EndConnectionProfile>> connectedProfileSets = GetEndConnectionReferences(connector)
                .Select(reference =>
                {
                    EndConnectionProfile resolvedProfile = GetResolvedEndConnection(reference);
                    return resolvedProfile == null
                        ? GetConfiguredEndConnections(reference.Owner)
                        : new List<EndConnectionProfile> { resolvedProfile };
                })
                .Where(connectedProfiles => connectedProfiles.Count > 0)
                .ToList();

            // The profile fits when every contributing neighbour has at least one compatible
            // profile. With no contributing neighbours, this is true.
            return connectedProfileSets.All(connectedProfiles => connectedProfiles.Any(
                connectedProfile => AreEndConnectionsCompatible(profile, connectedProfile)));
        }

        /// <summary>
        /// Returns one mismatch warning per affected element. Pairs where either side is unresolved
        /// are not compared.
        /// </summary>
        private static List<ParsingResult> ValidateResolvedEndConnections(IEnumerable<Element> elements)
        {
            Dictionary<string, Element> affectedElements = new Dictionary<string, Element>(StringComparer.Ordinal);
            foreach (Element element in elements ?? Enumerable.Empty<Element>())
            {
                foreach (Connector connector in GetPcfEndConnectors(element))
                {
                    EndConnectionProfile profile = GetResolvedEndConnection(connector);
                    if (profile == null)
                    {
                        continue;
                    }

                    foreach (Connector reference in GetEndConnectionReferences(connector))
                    {
                        EndConnectionProfile connectedProfile = GetResolvedEndConnection(reference);
                        if (connectedProfile == null || AreEndConnectionsCompatible(profile, connectedProfile))
                        {
                            continue;
                        }

                        affectedElements[element.UniqueId] = element;
                        // The neighbour is reported too, but only when it is part of this export.
                        // Each element appears once, however many mismatches it has.
                        if (reference.Owner != null
                            && _context.Elements.Any(candidate => string.Equals(
                                candidate?.UniqueId, reference.Owner.UniqueId, StringComparison.Ordinal)))
                        {
                            affectedElements[reference.Owner.UniqueId] = reference.Owner;
                        }
                    }
                }
            }

            return affectedElements.Values.Select(element => new ParsingResult(
                ParsingErrorType.Warning,
                element,
                LocalizationService.GetString("Warning_Message_EndConnectionsMismatch"))).ToList();
        }

        /// <summary>
        /// Rules in order. A profile marked none on either side fits anything. Otherwise end types
        /// must match ignoring case; a missing gender on either side then fits, and two genders
        /// must be MALE against FEMALE. BW MALE fits BW without gender, BW MALE does not fit BW
        /// MALE, and a null profile never fits.
        /// </summary>
        private static bool AreEndConnectionsCompatible(
            EndConnectionProfile first,
            EndConnectionProfile second)
        {
            if (first != null && second != null && (first.IsNone || second.IsNone))
            {
                return true;
            }

            if (first == null
                || second == null
                || !string.Equals(first.EndType, second.EndType, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(first.Gender) || string.IsNullOrWhiteSpace(second.Gender))
            {
                return true;
            }

            return (string.Equals(first.Gender, "MALE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(second.Gender, "FEMALE", StringComparison.OrdinalIgnoreCase))
                || (string.Equals(first.Gender, "FEMALE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(second.Gender, "MALE", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Pipes and supports never have configured profiles. For other elements the list is
        /// returned only when it has one entry per end connector, and is empty otherwise.
        /// </summary>
        private static List<EndConnectionProfile> GetConfiguredEndConnections(Element element)
        {
            if (element == null || HasComponentType(element, "PIPE") || HasComponentType(element, "SUPPORT"))
            {
                return new List<EndConnectionProfile>();
            }

            List<Connector> connectors = GetEndConnectors(element);
            List<EndConnectionProfile> profiles =
                ReadConfiguredEndConnections(GetElementMapping(element));
            return profiles.Count == connectors.Count ? profiles : new List<EndConnectionProfile>();
        }

        private static List<EndConnectionProfile> ReadConfiguredEndConnections(
            IDictionary<string, string> elementValues)
        {
            using PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail(
                "End connections: read configured profiles from mapping");
            if (elementValues == null)
            {
                return new List<EndConnectionProfile>();
            }

            // The mapping is copied so that whatever ReadAndRemove does to the dictionary it
            // receives never reaches the caller's dictionary, which may be the cached mapping.
            Dictionary<string, string> mutableValues =
                new Dictionary<string, string>(elementValues);
            return EndConnectionMapping.ReadAndRemove(mutableValues);
        }

        /// <summary>
        /// Only End-type connectors count. An element without a connector set gives an empty list,
        /// which the callers treat as having nothing to resolve.
        /// </summary>
        private static List<Connector> GetEndConnectors(Element element)
        {
            using PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail(
                "End connections: read end connectors from Revit");
            return ElementConnectorAccess.GetConnectorSet(element)
                ?.Cast<Connector>()
                .Where(connector => connector.ConnectorType == ConnectorType.End)
                .ToList() ?? new List<Connector>();
        }

        /// <summary>
        /// Merges profiles into one. All none gives an empty profile, differing end types give
        /// null, and the gender survives only when every profile has the same one. Example: BW MALE
        /// and bw FEMALE give BW without gender, while BW and FL give null.
        /// </summary>
        private static EndConnectionProfile GetCommonEndConnectionProfile(
            IReadOnlyCollection<EndConnectionProfile> profiles)
        {
            if (profiles == null || profiles.Count == 0)
            {
                return null;
            }

            if (profiles.All(profile => profile.IsNone))
            {
                return new EndConnectionProfile(null, null);
            }

            string endType = profiles.Select(profile => profile.EndType)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() == 1
                    ? profiles.First().EndType
                    : null;
            if (string.IsNullOrWhiteSpace(endType))
            {
                return null;
            }

            string gender = profiles.Select(profile => profile.Gender ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() == 1
                    ? profiles.First().Gender
                    : null;
            return new EndConnectionProfile(endType, gender);
        }

        /// <summary>
        /// Builds keys such as BW|MALE. A missing end type or gender becomes an empty part, so BW|
        /// means BW without gender.
        /// </summary>
        private static string GetEndConnectionProfileKey(EndConnectionProfile profile)
        {
            return (profile?.EndType ?? string.Empty) + "|"
                + (profile?.Gender ?? string.Empty);
        }

        /// <summary>
        /// Stores a copy, so later changes to the caller's profile object do not reach the stored
        /// state. A null profile or a connector without an owner stores nothing.
        /// </summary>
        private static void SetResolvedEndConnection(
            Connector connector,
            EndConnectionProfile profile)
        {
            string connectorKey = GetEndConnectorKey(connector);
            if (!string.IsNullOrEmpty(connectorKey) && profile != null)
            {
                _context.ResolvedEndConnections[connectorKey] = profile.Clone();
            }
        }

        private static EndConnectionProfile GetResolvedEndConnection(Connector connector)
        {
            string connectorKey = GetEndConnectorKey(connector);
            return !string.IsNullOrEmpty(connectorKey)
                && _context.ResolvedEndConnections.TryGetValue(
                    connectorKey,
                    out EndConnectionProfile profile)
                    ? profile
                    : null;
        }

        /// <summary>
        /// Keys come from owner unique id and connector id rather than object identity, so two
        /// Connector objects for the same end share one stored profile.
        /// </summary>
        private static string GetEndConnectorKey(Connector connector)
        {
            return connector?.Owner == null
                ? null
                : connector.Owner.UniqueId + "|" + connector.Id.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Describes a catalog component type read from JSON through its constructor: its name, allowed
 * connector counts, search strings, S-keys and attribute names, plus whether it is implemented.
 * SupportsConnectorCount decides whether an element with a given number of connectors can be this
 * type. It uses either the JSON list or a minimum that code sets later.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Reflection;

namespace SOLRONIX.Features.ElementEditor.Models.Catalog
{
    /// <summary>
    /// Describes a component type, including connector support, search strings, keys, and supplementary attributes.
    /// </summary>
    /// <param name="name">The name of the component type.</param>
    /// <param name="connectors">The supported connector counts. A value of 0 indicates an unknown or dynamic connector composition.</param>
    /// <param name="searchStrings">Search strings used to identify matching component types.</param>
    /// <param name="possibleSKeys">Possible S-Key values associated with the component type.</param>
    /// <param name="mandatoryAttributes">Mandatory attributes required by the component type.</param>
    /// <param name="supplementaryAttributes">Additional supported attributes for the component type.</param>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ComponentType
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentType"/> class.
        /// </summary>
        [JsonConstructor]
        public ComponentType(string name, int[] connectors, List<string> searchStrings, List<SKey> possibleSKeys, List<string> mandatoryAttributes, List<string> supplementaryAttributes, bool? isImplemented = null)
        {
            this.Name = name;
            // A missing isImplemented means the type is implemented.
            this.IsImplemented = isImplemented ?? true;
            // Missing connectors or search strings become empty collections. The key list and the
            // two attribute lists are taken as given and can be null, replacing their empty
            // defaults.
            this.Connectors = connectors ?? System.Array.Empty<int>();
            this.SearchStrings = searchStrings ?? new List<string>();
            this.PossibleSKeys = possibleSKeys;
            this.MandatoryAttributes = mandatoryAttributes;
            this.SupplementaryAttributes = supplementaryAttributes;
        }

        /// <summary>
        /// Gets the name of the component type.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the supported connector counts for this component type.
        /// A value of 0 indicates an unknown or dynamic connector composition.
        /// </summary>
        public int[] Connectors { get; }

        /// <summary>
        /// Never read from JSON; only code assigns it, and once set it overrides the Connectors
        /// list.
        /// </summary>
        [JsonIgnore]
        internal int? MinimumConnectorCount { get; set; }

        /// <summary>
        /// Example: Connectors [2, 3] accepts 3 and rejects 4, while MinimumConnectorCount 2
        /// accepts 2, 5 or any larger count. Empty Connectors with no minimum rejects every count.
        /// </summary>
        internal bool SupportsConnectorCount(int count)
        {
            if (MinimumConnectorCount.HasValue)
            {
                return count >= MinimumConnectorCount.Value;
            }

            return System.Array.IndexOf(Connectors, count) >= 0;
        }

        /// <summary>
        /// Gets the supported search strings.
        /// </summary>
        public List<string> SearchStrings { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the possible S-Keys.
        /// </summary>
        public List<SKey> PossibleSKeys { get; set; } = new List<SKey>();

        /// <summary>
        /// Gets the mandatory attributes.
        /// </summary>
        public List<string> MandatoryAttributes { get; } = new List<string>();

        /// <summary>
        /// Gets the supplementary attributes.
        /// </summary>
        public List<string> SupplementaryAttributes { get; } = new List<string>();

        /// <summary>
        /// Returns a string representation of the component type.
        /// </summary>
        public override string ToString()
        {
            return $"ComponentType: {this.Name}, IsImplemented: {this.IsImplemented}, Connectors: [{string.Join(", ", this.Connectors)}], SearchStrings: [{string.Join(", ", this.SearchStrings)}], PossibleSKeys: [{string.Join(", ", this.PossibleSKeys)}], MandatoryAttributes: {this.MandatoryAttributes}, SupplementaryAttributes: {this.SupplementaryAttributes}";
        }

        public bool IsImplemented { get; }
    }
}

/*
 * Base for joint types that carry named attribute values grouped by component, such as bolts or
 * gaskets. A subclass fills SupplementaryAttributes with the attributes it supports and supplies
 * PersistedTypeId. ToString writes the text form through ConnectionComponentSerializer, and
 * LoadFromSerializedAttributes fills values back in from the part after the type id.
 */
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Features.ElementEditor.Models.Attributes;
using System.Collections.ObjectModel;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Models.Connections
{
    /// <summary>
    /// Abstract base for connection components.
    /// </summary>
    public abstract class ConnectionComponent
    {
        internal abstract string PersistedTypeId { get; }

        /// <summary>
        /// Returns the serialized representation of this component.
        /// </summary>
        public override string ToString()
        {
            return ConnectionComponentSerializer.Serialize(this);
        }

        /// <summary>
        /// Loads supplementary attribute values from the stored serialized representation.
        /// </summary>
        public void LoadFromSerializedAttributes(string serializedAttributes)
        {
            // Expects alternating key and value entries separated by °, with each key written as
            // group|name. Example: BOLT|BOLT-DIA°M16°GASKET|WEIGHT°2° gives two pairs. Empty
            // entries are dropped, and a trailing key without a value is ignored because the loop
            // stops one short of the end.
            var parts = serializedAttributes.Split(new[] { "°" }, System.StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length - 1; i += 2)
            {
                var key = parts[i];
                var value = parts[i + 1];

                var keyParts = key.Split('|');
                // A key without exactly one | is logged and skipped, and the remaining pairs still
                // load.
                if (keyParts.Length != 2)
                {
                    Logger.Write("Stored connection attribute has an invalid format.", LogLevel.Error, nameof(LoadFromSerializedAttributes), "ConnectionComponent.cs");
                    continue;
                }

                string componentType = keyParts[0];
                string name = keyParts[1];

                // Matched on both name and group, since the same name can exist under several
                // groups.
                var attribute = this.SupplementaryAttributes.FirstOrDefault(a => a.Name == name && a.ComponentType == componentType);

                if (attribute != null)
                {
                    attribute.Validator.Input = value;
                }
                else
                {
                    Logger.Write("Stored connection attribute is unknown for this connection type.", LogLevel.Error, nameof(LoadFromSerializedAttributes), "ConnectionComponent.cs");
                }
            }
        }

        /// <summary>
        /// Stores supplementary attributes and their values.
        /// </summary>
        public ObservableCollection<SupplementaryAttribute> SupplementaryAttributes { get; set; } = new ObservableCollection<SupplementaryAttribute>();
    }
}

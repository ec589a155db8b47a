/*
 * Converts a connection to and from the text stored on the element: the type id, a caret, then
 * each filled attribute as group|name°value°. Deserialize picks the concrete class from the type
 * id and lets it read the attribute part. It returns null when the text is malformed or the type
 * is unknown.
 */
using SOLRONIX.Infrastructure.Logging;
using System.Linq;
using System.Text;

namespace SOLRONIX.Features.ElementEditor.Models.Connections
{
    /// <summary>
    /// Serialization helpers for connection components.
    /// </summary>
    public static class ConnectionComponentSerializer
    {
        /// <summary>
        /// Converts a connection component to its serialized representation.
        /// </summary>
        public static string Serialize(ConnectionComponent component)
        {
            var sb = new StringBuilder(component.PersistedTypeId + "^");

            // Attributes with a null or empty value are left out, and ° and ^ are removed from
            // names and values so they only ever act as separators. Example: a flanged joint with only
            // BOLT-QUANTITY set to 8 gives Flanged^BOLT|BOLT-QUANTITY°8°, and one with nothing set
            // gives Flanged^.
            foreach (var attribute in component.SupplementaryAttributes.Where(a => !string.IsNullOrEmpty(a?.Validator?.Input)))
            {
                sb.Append(
                    attribute.ComponentType + "|" +
                    attribute.Name.Replace("°", "").Replace("^", "") +
                    "°" +
                    attribute.Validator.Input.Replace("°", "").Replace("^", "") +
                    "°");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates a connection component from its serialized representation.
        /// </summary>
        public static ConnectionComponent Deserialize(string parameterText)
        {
            var parts = parameterText.Split(new[] { '^' });

            // The text must contain exactly one caret; Flanged^ splits into the id and an empty
            // part, which loads no values.
            if (parts.Length != 2)
            {
                Logger.Write("Connection component could not be created from stored data.", LogLevel.Error, nameof(Deserialize), "ConnectionComponentSerializer.cs");
                return null;
            }

            ConnectionComponent component;
            switch (parts[0])
            {
                case "Flanged":
                    component = new FlangedConnection();
                    break;
                case "Clamped":
                    component = new ClampedConnection();
                    break;
                default:
                    component = null;
                    break;
            }

            if (component == null)
            {
                Logger.Write("Stored connection component type is not supported.", LogLevel.Error, nameof(Deserialize), "ConnectionComponentSerializer.cs");
                return null;
            }

            component.LoadFromSerializedAttributes(parts[1]);
            return component;
        }
    }
}

/*
 * Turns document data into compact single-line JSON and back with Newtonsoft.Json, and makes deep
 * copies through that round trip.
 */
using Newtonsoft.Json;
using SOLRONIX.Persistence.Models;

namespace SOLRONIX.Persistence.Serialization
{
    internal static class DocumentDataSerializer
    {
        internal static string Serialize(SOLRONIXDocumentData data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None);
        }

        internal static SOLRONIXDocumentData? Deserialize(string json)
        {
            // Returns null when the JSON is the literal null; the callers here pass the result
            // through EnsureInitialized.
            return JsonConvert.DeserializeObject<SOLRONIXDocumentData>(json);
        }

        /// <summary>
        /// Creates a deep copy by serializing and deserializing, guaranteeing full equality
        /// with the original when compared via <see cref="DocumentDataFormat.DataContentEqual"/>.
        /// </summary>
        internal static SOLRONIXDocumentData CloneData(SOLRONIXDocumentData source)
        {
            // The source is filled in place before serializing. ReadFailed is marked JsonIgnore,
            // so the copy always has it false.
            string json = Serialize(DocumentDataFormat.EnsureInitialized(source));
            SOLRONIXDocumentData? clone = Deserialize(json);
            return DocumentDataFormat.EnsureInitialized(clone);
        }
    }
}

/*
 * Defines the extensible storage schema that holds the add-in's document data as one JSON string
 * field. A schema already registered under the same GUID is reused only when it has that field;
 * otherwise an exception is raised, since the data could not be read from or written to it.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SOLRONIX.Persistence.Storage;

internal static class DocumentDataSchema
{
    internal static readonly Guid SchemaGuid =
        new("ad79f471-9d6d-4a34-9737-c002c36a962a");
    private const string SchemaName = "SOLRONIXDocumentData";
    internal const string JsonFieldName = "Json";

    internal static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing != null)
        {
            if (existing.GetField(JsonFieldName) == null)
                throw new InvalidOperationException(
                    "The existing SOLRONIX document data schema is incompatible.");
            return existing;
        }

        using SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        // Public read and write access lets any add-in read and change entities of this schema.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(JsonFieldName, typeof(string));
        return builder.Finish();
    }
}

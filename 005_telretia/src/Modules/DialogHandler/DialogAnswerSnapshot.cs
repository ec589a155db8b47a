/*
 * Holds one answer option of a dialog as a JSON record. The answer id is written as its enum name
 * rather than its number through StringEnumConverter, and Copy gives an independent duplicate of
 * the option.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace telretia.Modules.DialogHandler;

internal class DialogAnswerSnapshot
{
    [JsonProperty("answerId")]
    [JsonConverter(typeof(StringEnumConverter))]
    internal DialogAnswerId AnswerId { get; set; }

    [JsonProperty("automationId")]
    internal string AutomationId { get; set; } = string.Empty;

    [JsonProperty("caption")]
    internal string Caption { get; set; } = string.Empty;

    [JsonProperty("supportingText")]
    internal string SupportingText { get; set; } = string.Empty;

    [JsonProperty("apiValue")]
    internal int ApiValue { get; set; }

    [JsonProperty("isDefault")]
    internal bool IsDefault { get; set; }

    [JsonProperty("isPermitted")]
    internal bool IsPermitted { get; set; }

    internal DialogAnswerSnapshot Copy()
    {
        // MemberwiseClone is a shallow copy, but every property is an enum, int, bool or immutable
        // string, so the copy shares nothing mutable with the original.
        return (DialogAnswerSnapshot)MemberwiseClone();
    }
}

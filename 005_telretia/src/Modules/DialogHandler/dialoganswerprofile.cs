/*
 * Holds JSON data types for dialog answer profiles: a store with the active profile name and a
 * list of named profiles, each holding overrides that match a dialog by key, button text and
 * signature and give an answer. Missing JSON properties keep their empty defaults, and Answer is
 * written as its enum name.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace telretia.Modules.DialogHandler;

internal sealed class DialogAnswerOverride
{
    [JsonProperty("key")]
    internal string Key { get; set; } = string.Empty;

    [JsonProperty("buttonText")]
    internal string ButtonText { get; set; } = string.Empty;

    [JsonProperty("buttonSignature")]
    internal string ButtonSignature { get; set; } = string.Empty;

    [JsonProperty("answer")]
    [JsonConverter(typeof(StringEnumConverter))]
    internal DialogAnswerId Answer { get; set; }
}

internal sealed class DialogAnswerProfileStore
{
    [JsonProperty("activeProfileName")]
    internal string ActiveProfileName { get; set; } = string.Empty;

    [JsonProperty("profiles")]
    internal List<DialogAnswerProfile> Profiles { get; set; } = new();
}

internal sealed class DialogAnswerProfile
{
    [JsonProperty("name")]
    internal string Name { get; set; } = string.Empty;

    [JsonProperty("overrides")]
    internal List<DialogAnswerOverride> Overrides { get; set; } = new();
}

/// <summary>
/// Has no JsonProperty attributes; Newtonsoft skips internal members without one, so this summary
/// is never part of the stored JSON.
/// </summary>
internal sealed class DialogAnswerProfileSummary
{
    internal string Name { get; set; } = string.Empty;
    internal bool IsDefault { get; set; }
    internal bool IsActive { get; set; }
    internal bool CanDelete { get; set; }
}

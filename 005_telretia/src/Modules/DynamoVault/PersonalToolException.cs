/*
 * Carries a translated failure message and keeps its lookup key.
 */
using System;

namespace telretia.Modules.DynamoVault
{
    /// <summary>Personal Dynamo tool failure with a localized presentation.</summary>
    internal sealed class PersonalToolException : Exception
    {
        internal string Key { get; }

        internal PersonalToolException(string key, params object[] args) : base(Core.i18n.GetString(key, args)) { Key = key; }
    }
}

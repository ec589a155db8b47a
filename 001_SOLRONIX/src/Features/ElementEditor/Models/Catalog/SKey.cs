/*
 * Describes a component's SKey type, either loaded from JSON with a localized name and an optional
 * default end type, or made custom from a bare key through CreateCustom. Whether an end type is
 * needed is worked out from the key each time it is read.
 */
using Newtonsoft.Json;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using System;
using System.Reflection;

namespace SOLRONIX.Features.ElementEditor.Models.Catalog;

/// <summary>
/// SKey type of a component.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class SKey
{
  public string Key { get; set; }
  /// <summary>
  /// Localized name.
  /// </summary>
  public string Name { get; }
  public bool IsCustom { get; }
  public bool NeedsEndType
  {
    // True only when Key is non-empty and contains "**", so a null key from JSON gives false
    // instead of throwing.
    get => !string.IsNullOrEmpty(Key) && Key.Contains("**");
  }
  public string DefaultEndType { get; }

  /// <summary>
  /// Construct SKey from JSON.
  /// </summary>
  /// <param name="key">Can be null</param>
  [JsonConstructor]
  public SKey(string key, string name, string imagePath,
    string defaultEndType = null)
  {
    Key = key;
    Name = LocalizationService.GetString(name);
    if (string.IsNullOrEmpty(LocalizationService.GetString(name)))
    {
      Logger.Write("SKey '" + name + "' could not be loaded", LogLevel.Warning);
    }
    // Blank or whitespace values become null, and others are trimmed and uppercased, so " fl "
    // becomes "FL".
    DefaultEndType = string.IsNullOrWhiteSpace(defaultEndType) ? null : defaultEndType.Trim().ToUpperInvariant();
  }

  private SKey(string key)
  {
    Key = key;
    // Custom SKeys always share this localized name and keep DefaultEndType null.
    Name = LocalizationService.GetString("SKey_Custom");
    IsCustom = true;
  }

  public static SKey CreateCustom(string key)
  {
    return new SKey(key);
  }

  public override string ToString()
  {
    return $"SKey: {Name}, NeedsEndType: {NeedsEndType}, IsCustom: {IsCustom}";
  }
}

/*
 * Normalizes an end type and an optional gender to trimmed upper case, and stores blank input as
 * null. Example: " fb " and "f" give EndType FB, Gender F and DisplayText "FB F", while a blank
 * end type makes IsNone true. Clone passes values that are already normalized, so the copy matches
 * the original.
 */
using System;

namespace SOLRONIX.Features.ElementEditor.Models.Connections;

/// <summary>
/// End type supplied by a component catalog. A null end type identifies the explicit
/// "no end connections" choice.
/// </summary>
public sealed class EndConnectionProfile
{
    public EndConnectionProfile(string endType, string gender = null)
    {
        EndType = string.IsNullOrWhiteSpace(endType)
            ? null
            : endType.Trim().ToUpperInvariant();

        Gender = string.IsNullOrWhiteSpace(gender)
            ? null
            : gender.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Catalog end type, for example PE, FB, SW, BS or EF.
    /// </summary>
    public string EndType { get; }

    /// <summary>
    /// Optional gender, for example M or F.
    /// </summary>
    public string Gender { get; }

    public bool IsNone => EndType == null;

    public string DisplayText => string.IsNullOrEmpty(Gender) ? EndType : EndType + " " + Gender;

    public EndConnectionProfile Clone() => new(EndType, Gender);
}

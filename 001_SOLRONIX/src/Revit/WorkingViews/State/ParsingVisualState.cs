/*
 * A small value record of the fill pattern id and RGB channels last applied to one element by the
 * check pass. It is compared with the desired state to decide whether Revit needs to be read or
 * written at all.
 */
using Autodesk.Revit.DB;
using System;

namespace SOLRONIX.Revit.WorkingViews.State
{
    /// <summary>
    /// Records the parsing color and pattern that were last accepted by Revit for one element.
    /// The stored fields are plain values so the struct can be compared without repeating
    /// expensive Revit API access or Color.IsValid checks.
    /// </summary>
    internal readonly struct ParsingVisualState : IEquatable<ParsingVisualState>
    {
        /// <summary>Foreground surface fill pattern used by the parsing check.</summary>
        public ElementId PatternId { get; }

        /// <summary>Red channel of the surface foreground pattern color.</summary>
        public byte Red { get; }

        /// <summary>Green channel of the surface foreground pattern color.</summary>
        public byte Green { get; }

        /// <summary>Blue channel of the surface foreground pattern color.</summary>
        public byte Blue { get; }

        public ParsingVisualState(ElementId patternId, Color color)
        {
            PatternId = patternId;
            // Only the red, green and blue bytes are kept, so two colours with equal channels
            // compare equal whatever Color instance they came from.
            Red = color.Red;
            Green = color.Green;
            Blue = color.Blue;
        }

        public bool Equals(ParsingVisualState other)
        {
            // Equality needs the same pattern id and all three channels. A single differing
            // channel makes the check pass read the element and possibly rewrite it.
            return PatternId == other.PatternId
                && Red == other.Red
                && Green == other.Green
                && Blue == other.Blue;
        }

        public override bool Equals(object obj)
        {
            return obj is ParsingVisualState other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                // A null PatternId contributes 0. The 17 and 31 multipliers mix the four parts,
                // and overflow is ignored inside unchecked.
                hash = hash * 31 + (PatternId?.GetHashCode() ?? 0);
                hash = hash * 31 + Red.GetHashCode();
                hash = hash * 31 + Green.GetHashCode();
                hash = hash * 31 + Blue.GetHashCode();
                return hash;
            }
        }
    }
}

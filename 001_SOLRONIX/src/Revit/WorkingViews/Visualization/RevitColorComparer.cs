/*
 * Compares Revit colors by their red, green and blue channels. Two nulls or two invalid colors
 * count as equal, and channels are read only when both colors are valid.
 */
using Autodesk.Revit.DB;

namespace SOLRONIX.Revit.WorkingViews.Visualization
{
    internal static class RevitColorComparer
    {
        public static bool AreEqual(Color a, Color b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }

            if (a.IsValid != b.IsValid)
            {
                return false;
            }

            if (!a.IsValid)
            {
                return true;
            }

            return a.Red == b.Red
                && a.Green == b.Green
                && a.Blue == b.Blue;
        }
    }
}

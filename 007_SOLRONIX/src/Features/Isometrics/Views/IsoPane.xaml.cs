/*
 * Holds the digit-only input pattern: one or more 0-9, e.g. "042", not "4a".
 */
using System.Text.RegularExpressions;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane
{
    private static readonly Regex IntegerRegex = new("^[0-9]+$");
}

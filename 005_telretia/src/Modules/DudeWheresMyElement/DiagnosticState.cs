/*
 * Outcome of one visibility check, and of a tree node rolled up from its checks. DiagnosticNode
 * ranks them Fail > Error > Hint > Pending > Pass > NotApplicable when it builds SummaryState.
 */
namespace telretia.Modules.DudeWheresMyElement
{
    public enum DiagnosticState
    {
        NotApplicable,
        Pass,
        Pending,
        Hint,
        Error,
        Fail
    }
}

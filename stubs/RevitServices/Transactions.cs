// Stand-in for RevitServices.Transactions of Dynamo for Revit (host program, not served by any
// registry): the transaction Dynamo's nodes share. No node of the stand-in opens one, so there is
// never one to close.
namespace RevitServices.Transactions
{
    public class TransactionManager
    {
        public static TransactionManager Instance { get; } = new TransactionManager();

        public void ForceCloseTransaction()
        {
        }
    }
}

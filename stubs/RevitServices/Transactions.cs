// Stand-in for RevitServices.Transactions of Dynamo for Revit (host program, not served by any
// registry): the one transaction nodes share, opened on demand and committed when forced closed.
using Autodesk.Revit.DB;

namespace RevitServices.Transactions
{
    public class TransactionManager
    {
        private Transaction _transaction;

        public static TransactionManager Instance { get; } = new TransactionManager();

        public void EnsureInTransaction(Document document)
        {
            if (_transaction != null && _transaction.HasStarted()) return;
            _transaction = new Transaction(document, "Dynamo Script");
            _transaction.Start();
        }

        public void ForceCloseTransaction()
        {
            if (_transaction != null && _transaction.HasStarted() && !_transaction.HasEnded())
                _transaction.Commit();
            _transaction = null;
        }
    }
}

using System;
using System.Collections.Generic;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// Entities that a delegator stored; TransactionId is -1 outside a transaction.
    /// </summary>
    public class CRUDEventArgs : EventArgs
    {
        public ICollection<IEntity> Entities { get; set; }
        public int TransactionId { get; set; }
    }

    /// <summary>
    /// The end of a transaction: Result is true when it was committed.
    /// </summary>
    public class TransactionEventArgs : EventArgs
    {
        public TransactionEventArgs(IEntityDelegator delegator, int transactionId, bool result)
        {
            Delegator = delegator;
            TransactionId = transactionId;
            Result = result;
        }

        public IEntityDelegator Delegator { get; }
        public int TransactionId { get; }
        public bool Result { get; }
    }

    /// <summary>
    /// A client that a delegator tells which models changed, and their new stamp.
    /// </summary>
    public interface IDelegatorCallback
    {
        void NotifyModelStamp(string[] models, DateTime stamp);
    }
}

using System;
using System.Collections.ObjectModel;

namespace TalroLia.Util.Types
{
    /// <summary>
    /// An item that an IdKeyedCollection keys by its Id.
    /// </summary>
    public interface IIdentified
    {
        Guid Id { get; }
    }

    /// <summary>
    /// A list that keeps its items in order and finds them by Id. A null item is not added, so
    /// a lookup that found nothing leaves no entry behind.
    /// </summary>
    public class IdKeyedCollection<T> : KeyedCollection<Guid, T> where T : IIdentified
    {
        protected override Guid GetKeyForItem(T item)
        {
            return item.Id;
        }

        protected override void InsertItem(int index, T item)
        {
            if (item == null) return;
            base.InsertItem(index, item);
        }
    }
}

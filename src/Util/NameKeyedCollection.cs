using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalroLia.Util.Types
{
    /// <summary>
    /// An item that a NameKeyedCollection keys by its Name.
    /// </summary>
    public interface INamed
    {
        string Name { get; }
    }

    /// <summary>
    /// A list that keeps its items in order and finds them by Name.
    /// </summary>
    public class NameKeyedCollection<T> : KeyedCollection<string, T> where T : INamed
    {
        public NameKeyedCollection()
        {
        }

        public NameKeyedCollection(IEnumerable<T> items)
        {
            foreach (var item in items ?? Enumerable.Empty<T>())
                Add(item);
        }

        /// <summary>
        /// The names in the order of the items.
        /// </summary>
        public ICollection<string> Keys => Items.Select(i => i.Name).ToList();

        /// <summary>
        /// The item of that name, or the default value when there is none.
        /// </summary>
        public T GetValue(string name)
        {
            return name != null && TryGetValue(name, out var item) ? item : default;
        }

        protected override string GetKeyForItem(T item)
        {
            return item.Name;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using DotNetUtils.Interfaces;

namespace DotNetUtils
{
    /// <summary>
    /// A thread-safe FIFO queue that can tell whether an item with a given key is waiting.
    /// </summary>
    public class SearchableQueue<T> where T : class, ISearchableItem
    {
        private readonly Queue<T> _items = new Queue<T>();

        public bool IsEmpty()
        {
            lock (_items) return _items.Count == 0;
        }

        /// <summary>
        /// Null when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            lock (_items) return _items.Count == 0 ? null : _items.Dequeue();
        }

        public void Enqueue(T item)
        {
            lock (_items) _items.Enqueue(item);
        }

        public int Count()
        {
            lock (_items) return _items.Count;
        }

        public void Clear()
        {
            lock (_items) _items.Clear();
        }

        public bool Exists(string key)
        {
            lock (_items) return _items.Any(i => i.GetKey() == key);
        }
    }
}

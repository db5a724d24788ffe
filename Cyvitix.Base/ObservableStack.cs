using System.Collections.ObjectModel;

namespace Cyvitix.Base
{
    /// <summary>
    /// Stack on top of ObservableCollection: the top is the last element, so UI bindings see pushes
    /// and pops as adds and removes at the end.
    /// </summary>
    public class ObservableStack<T> : ObservableCollection<T>
    {
        public void Push(T item)
        {
            lock(this)
            {
                base.Add(item);
            }
        }

        public T Pop()
        {
            T retVal = default(T);
            // if the collection is empty, return the default value
            lock (this)
            {
                // An empty stack returns default(T) instead of throwing, so for reference types a
                // null result can mean either empty or a pushed null.
                if (this.Count > 0)
                {
                    retVal = this[this.Count - 1];
                    this.RemoveAt(this.Count - 1);
                }
            }
            // return the top object from the collection
            return retVal;
        }

        public T Peek()
        {
            T retVal = default(T);

            // if the collection is empty, return the default value
            lock (this)
            {
                if (this.Count > 0)
                {
                    retVal = this[this.Count - 1];
                }
            }
            // return the top object from the collection
            return retVal;
        }
    }
}

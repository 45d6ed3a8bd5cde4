using System.Collections.Generic;
using System.Windows;

namespace LinqToVisualTree
{
    /// <summary>
    /// Lets tree queries step from an element of type T to its parent or its direct children.
    /// </summary>
    public interface ILinqTree<T>
    {
        /// <summary>
        /// Returns all the children of type T for the element. Only includes direct children.
        /// </summary>
        /// <returns></returns>
        IEnumerable<T> Children();

        /// <summary>
        /// Returns the direct parent
        /// </summary>
        T Parent { get; }
    }
}

/*
 * Adds ForEach to generic and non-generic sequences in the System.Collections.Generic namespace,
 * so it is visible wherever that namespace is imported. A null action throws even for a null
 * sequence, and a null sequence does nothing.
 */
using System.Collections;

namespace System.Collections.Generic
{
    public static class IEnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> ienumerable, Action<T> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            if (ienumerable == null)
                return;

            foreach (var item in ienumerable)
                action(item);
        }

        public static void ForEach<T>(this IEnumerable ienumerable, Action<T> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            if (ienumerable == null)
                return;

            // Each item is cast to T, so an item of another type throws InvalidCastException
            // partway through.
            foreach (T item in ienumerable)
                action(item);
        }
    }
}

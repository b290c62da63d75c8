/*
 * Formats a sequence as bracketed text and compares dictionaries or lists by their contents
 * instead of by reference.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        public static string ToArrayString<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return "null";
            }

            // Null items print as empty text: 1, null, 3 gives "[1, , 3]", and an empty sequence
            // gives "[]".
            return "[" + string.Join(", ", enumerable.Select(item => item?.ToString())) + "]";
        }

        public static bool ContentEquals<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> other)
        {
            if (ReferenceEquals(dictionary, other))
            {
                return true;
            }

            // With equal counts, content is equal when each key of the first is in the second with
            // a value that object.Equals matches; key order doesn't matter.
            if (dictionary == null || other == null || dictionary.Count != other.Count)
            {
                return false;
            }

            foreach (var pair in dictionary)
            {
                if (!other.TryGetValue(pair.Key, out var value) || !Equals(pair.Value, value))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ContentEquals<T>(this IList<T> list, IList<T> other)
        {
            if (ReferenceEquals(list, other))
            {
                return true;
            }

            // Elements are compared in order with the default comparer; a null list differs from a
            // non-null one.
            return list != null && other != null && list.SequenceEqual(other);
        }
    }
}

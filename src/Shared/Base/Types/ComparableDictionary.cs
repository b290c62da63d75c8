/*
 * Dictionary and list types whose Equals compares contents through the ContentEquals extension
 * rather than by reference. Their hash codes are computed from the dictionary's keys or the list's
 * items.
 */
using System;
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    /// <summary>
    /// A dictionary with a content equality check
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // Returns false for null or any object that is not a ComparableDictionary, including a
            // plain Dictionary with the same entries.
            return obj is ComparableDictionary other && Equals(other);
        }

        protected bool Equals(ComparableDictionary other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            var hash = 0;
            foreach (var key in Keys)
            {
                // XOR keeps the hash independent of key order; values are ignored, so dictionaries
                // with the same keys but different values share a hash.
                hash ^= key.GetHashCode();
            }
            return hash;
        }
    }
    /// <summary>
    /// A List with a content equality check
    /// </summary>
    public class ComparableList : List<string>
    {
        public ComparableList() {}

        public ComparableList(IEnumerable<string> list) : base(list)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            return obj is ComparableList other && Equals(other);
        }

        protected bool Equals(ComparableList other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var item in this)
            {
                // HashCode.Add is order-sensitive, so the same strings in a different order
                // generally give a different hash.
                hash.Add(item);
            }
            return hash.ToHashCode();
        }
    }
}

/*
 * Orders and equates objects by a pair of strings, comparing string1 first and string2 only on a
 * tie, both by ordinal character codes rather than culture rules.
 */
using System;

namespace Elysium.ComponentLib
{
    /// <summary>
    /// Two strings compared in order (string1, then string2); equal pairs are equal keys.
    /// </summary>
    public abstract class StringComparable : IComparable<StringComparable>, IComparable
    {
        protected string string1;
        protected string string2;

        protected StringComparable(string string1, string string2)
        {
            this.string1 = string1;
            this.string2 = string2;
        }

        public int CompareTo(StringComparable other)
        {
            // A null other sorts before every instance.
            if (other == null) return 1;
            int result = string.CompareOrdinal(string1, other.string1);
            return result != 0 ? result : string.CompareOrdinal(string2, other.string2);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as StringComparable);
        }

        public override bool Equals(object obj)
        {
            var other = obj as StringComparable;
            // Two different subclasses holding the same strings compare as 0 yet are not equal,
            // since the runtime types must match.
            return other != null && other.GetType() == GetType() && CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            // Null strings hash as empty ones.
            return ((string1 ?? "").GetHashCode() * 397) ^ (string2 ?? "").GetHashCode();
        }
    }
}

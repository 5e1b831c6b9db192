/*
 * Wraps a list of strings so it can act as a dictionary or set key by value. Two keys are equal
 * when their lists hold the same strings in the same order, and the hash combines the element
 * hashes in order.
 */
using System.Collections.Generic;
namespace Amazon.DAX.Internal
{
    internal class StringListKey
    {
        public List<string> List { get; private set; }

        public int Count
        {
            get
            {
                return this.List.Count;
            }
        }

        private StringListKey(List<string> list)
        {
            // The list is stored by reference, so changing it after it is used as a key changes
            // its hash and its equality.
            this.List = list;
        }

        public static StringListKey From(List<string> list)
        {
            return new StringListKey(list);
        }

        public override bool Equals(object obj)
        {
            StringListKey other = obj as StringListKey;
            if (other == null)
            {
                return false;
            }
            if (List == null && other.List == null)
            {
                return true;
            }
            if (List == null || other.List == null)
            {
                return false;
            }
            if (List.Count != other.List.Count)
            {
                return false;
            }
            for (int i = 0; i < List.Count; i++)
            {
                // String == compares ordinally and case-sensitively; two null entries compare
                // equal.
                if (List[i] != other.List[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            if (this.List == null)
            {
                return 0;
            }
            int result = 37;

            foreach (string c in this.List)
            {
                result = result * 53 + c.GetHashCode();
            }

            return result;
        }
    }
}

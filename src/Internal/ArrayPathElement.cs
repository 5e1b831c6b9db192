/*
 * A list-index step of a document path. Equality, hashing and ordering use only Index, and Append
 * builds or extends a list attribute value when ItemBuilder folds child values back into an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Amazon.DynamoDBv2.Model;

namespace Amazon.DAX.Internal
{
    internal class ArrayPathElement : PathElement
    {
        public override int GetHashCode()
        {
            return this.Index;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            ArrayPathElement other = obj as ArrayPathElement;
            if (other == null)
            {
                return false;
            }
            return this.Index == other.Index;
        }

        public override string ToString()
        {
            return this.Index.ToString();
        }

        /// <summary>
        /// Index does not decide where the child goes: it is appended at the end of L, so callers
        /// must pass children in ascending index order. For example, indexes 2 and 5 produce a
        /// two-element list.
        /// </summary>
        public override AttributeValue Append(AttributeValue container, AttributeValue child)
        {
            if (container == null)
            {
                return new AttributeValue() { L = new List<AttributeValue>() { child } };
            }
            if (container.L == null)
            {
                container.L = new List<AttributeValue>();
            }
            container.L.Add(child);
            return container;
        }

        public override int CompareTo(PathElement other)
        {
            if (other == null)
            {
                return 1;
            }
            if (this == other)
            {
                return 0;
            }
            // other may be a MapPathElement, whose Index is -1, so any array element with index 0
            // or more sorts after every map element.
            return this.Index.CompareTo(other.Index);
        }
    }
}

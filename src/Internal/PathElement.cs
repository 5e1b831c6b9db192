/*
 * Base type for document path steps. The two From factories create either a map element carrying a
 * name or an array element carrying an index, leaving the other field at its default.
 */
using System;

using Amazon.DynamoDBv2.Model;

namespace Amazon.DAX.Internal
{
    internal abstract class PathElement : IComparable<PathElement>
    {
        /// <summary>
        /// The defaults -1 and empty string mark the unused field; comparisons between the two
        /// element kinds rely on them.
        /// </summary>
        private int _index = -1;
        private string _name = string.Empty;

        public abstract AttributeValue Append(AttributeValue container, AttributeValue child);
        public abstract int CompareTo(PathElement other);

        public int Index
        {
            get
            {
                return this._index;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }

        public static PathElement From(string elementName)
        {
            return new MapPathElement()
            {
                _name = elementName
            };
        }

        public static PathElement From(int arrayIndex)
        {
            return new ArrayPathElement()
            {
                _index = arrayIndex
            };
        }
    }
}

/*
 * A map-key step of a document path. Equality and hashing use Name with ordinal comparison. Append
 * stores a child under that key in the container's M map, creating the container or the map when
 * either is absent.
 */
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Generic;

namespace Amazon.DAX.Internal
{
    internal class MapPathElement : PathElement
    {
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            MapPathElement other = obj as MapPathElement;
            if (other == null)
            {
                return false;
            }
            return this.Name.Equals(other.Name);
        }

        public override string ToString()
        {
            return this.Name;
        }

        public override AttributeValue Append(AttributeValue container, AttributeValue child)
        {
            if (container == null)
            {
                container = new AttributeValue();
            }
            if (container.M == null)
            {
                container.M = new Dictionary<string, AttributeValue>();
            }
            // Indexer assignment replaces any existing entry for the same key instead of throwing.
            container.M[this.Name] = child;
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
            // An array element has an empty Name, so it sorts after every map element.
            // Name.CompareTo is culture-sensitive, whereas Equals compares ordinally.
            if (string.IsNullOrEmpty(other.Name))
            {
                return -1;
            }
            return this.Name.CompareTo(other.Name);
        }
    }
}

/*
 * Rebuilds a nested DynamoDB item from values keyed by document paths. Add walks the path,
 * creating one child builder per element, and stores the value at the final node. ToMap then folds
 * the tree back into top-level attributes. Children are kept in a SortedDictionary ordered by
 * PathElement.CompareTo, so list indexes are appended in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Amazon.DynamoDBv2.Model;

namespace Amazon.DAX.Internal
{
    internal class ItemBuilder
    {
        private readonly IDictionary<PathElement, ItemBuilder> _children = new SortedDictionary<PathElement, ItemBuilder>();

        private AttributeValue _attributeValue;

        public static ItemBuilder Create()
        {
            return new ItemBuilder();
        }

        public Dictionary<string, AttributeValue> ToMap()
        {
            Dictionary<string, AttributeValue> attributeMap = new Dictionary<string, AttributeValue>();
            foreach (var item in this._children)
            {
                attributeMap.Add(item.Key.Name, item.Value.GetAttributeValue());
            }
            return attributeMap;
        }

        public void Add(DocumentPath path, AttributeValue attributeValue)
        {
            //  Recurse over items to grab the right child
            ItemBuilder builder = this;
            foreach (PathElement p in path.Elements)
            {
                builder = builder.GetChild(p);
            }

            //  If _attributeValue was already set, we've hit the same element twice for 
            //  a different path, e.g. "A.B" and "A.B.C"
            if (builder._attributeValue != null)
            {
                // Only an exact repeat of a full path ends on a node that already holds a value. A
                // prefix and a longer path, such as A.B and A.B.C, share nodes but end on
                // different ones.
                throw new ArgumentException("Duplicate projection values at: " + path);
            }

            //  Set ultimate child element value as the attribute value 
            builder._attributeValue = attributeValue;
        }

        private ItemBuilder GetChild(PathElement pathElement)
        {
            ItemBuilder child = null;
            if (!this._children.TryGetValue(pathElement, out child))
            {
                child = new ItemBuilder();
                this._children.Add(pathElement, child);
            }
            return child;
        }

        private AttributeValue GetAttributeValue()
        {
            //  Base case
            if (this._children.Count == 0)
            {
                return this._attributeValue;
            }

            //  Recursive case; this is not a leaf element
            AttributeValue flattenedValue = this._attributeValue;
            foreach (KeyValuePair<PathElement, ItemBuilder> element in this._children)
            {
                PathElement pathElement = element.Key;
                // Each child's value is built first, depth first, and is then placed by its path
                // element: a map key sets M[name], and an array index appends to L.
                flattenedValue = pathElement.Append(flattenedValue, element.Value.GetAttributeValue());
            }
            return flattenedValue;
        }
    }
}

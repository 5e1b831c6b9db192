/*
 * Parses a dotted document path such as a.b[2][0].c into an ordered list of map-key and list-index
 * elements. Each key found in the expression attribute names map is replaced by its mapped name.
 * ItemBuilder walks the resulting Elements to place values in a nested item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Amazon.DynamoDBv2.Model;

namespace Amazon.DAX.Internal
{
    internal class DocumentPath
    {
        public ICollection<PathElement> Elements { get; private set; }

        public override string ToString()
        {
            if (this.Elements == null)
            {
                return "[]";
            }
            return "[" + string.Join(", ", this.Elements) + "]";
        }

        public static DocumentPath From(string path, Dictionary<string, string> expressionAttributeNames)
        {
            // Splitting on '.' comes before name lookup, so a key containing a dot can only be
            // given through an attribute name substitution.
            string[] tokens = path.Split('.');
            List<PathElement> elements = new List<PathElement>();
            foreach (string token in tokens)
            {
                int start = token.IndexOf('[');
                // A token that starts with '[' has no map key before the index, for example
                // "a.[1]", so it is rejected.
                if (start == 0)
                {
                    throw new ArgumentException("Invalid path: " + path);
                }
                else if (start == -1)
                {
                    string key = LookupOrAssign(expressionAttributeNames, token);
                    elements.Add(PathElement.From(key));
                    continue;
                }

                //  Element is Map access first
                string mapKey = LookupOrAssign(expressionAttributeNames, token.Substring(0, start));
                elements.Add(PathElement.From(mapKey));

                // Trace for the token "b[2][0]": the key "b" is added, then the loop adds 2, finds
                // remaining "[0]" with start 0, adds 0, and ends with remaining empty.
                string remaining = token;
                do
                {
                    //  Process all arrays at this level - most likely just 1 level in
                    remaining = remaining.Substring(start + 1);
                    start = remaining.IndexOf(']');
                    if (start == -1)
                    {
                        throw new ArgumentException("Invalid path: " + path);
                    }

                    // A non-numeric or too large index such as "a[x]" makes int.Parse throw
                    // FormatException or OverflowException, not ArgumentException.
                    int index = int.Parse(remaining.Substring(0, start));
                    elements.Add(PathElement.From(index));

                    remaining = remaining.Substring(start + 1);

                    //  We already expect arrays next
                    start = remaining.IndexOf('[');
                    // Text followed by a later '[', for example "a[1]x[2]", is rejected here;
                    // trailing text with no '[' is caught by the check after the loop.
                    if (start > 0)
                    {
                        throw new ArgumentException("Invalid path: " + path);
                    }
                }
                //  While we're at an array element
                while (start == 0);

                //  Should be nothing left at this point
                if (remaining.Length > 0)
                {
                    throw new ArgumentException("Invalid path: " + path);
                }
            }

            return new DocumentPath()
            {
                Elements = elements
            };
        }

        /// <summary>
        /// When the map is null or has no entry for the key, the token itself is returned, so
        /// unsubstituted names pass through unchanged.
        /// </summary>
        private static string LookupOrAssign(Dictionary<string, string> expressionAttributeNames, string key)
        {
            string value;
            if (expressionAttributeNames == null || !expressionAttributeNames.TryGetValue(key, out value))
            {
                value = key;
            }
            return value;
        }
    }
}

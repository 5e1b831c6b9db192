/*
 * Static guard helpers that throw an argument exception naming the offending field.
 * ValidateNotNull returns its argument, so it can be used inline inside an assignment.
 */
using System;
using System.Collections.Generic;
namespace Amazon.DAX.Internal
{
    internal static class ArgumentValidator
    {
        public static T ValidateNotNull<T>(T obj, string fieldName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(fieldName);
            }
            return obj;
        }

        public static void ValidateNotNullOrEmpty(string str, string fieldName)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(fieldName);
            }
        }

        /// <summary>
        /// items must be non-null because Count is read directly; a collection with zero elements
        /// is the only case rejected.
        /// </summary>
        internal static void ValidateNotEmpty<T>(ICollection<T> items, string fieldName)
        {
            if (items.Count == 0)
            {
                throw new ArgumentOutOfRangeException(fieldName, "Argument cannot be empty");
            }
        }
    }
}

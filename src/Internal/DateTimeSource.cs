/*
 * IDateTimeSource implementation that returns the system clock's current UTC time.
 */
using System;

namespace Amazon.DAX.Internal
{
    internal class DateTimeSource : IDateTimeSource
    {
        public DateTime GetDateTimeUtcNow()
        {
            return DateTime.UtcNow;
        }
    }
}

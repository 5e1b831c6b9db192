using System;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Source of the current UTC time.
    /// </summary>
    internal interface IDateTimeSource
    {
        DateTime GetDateTimeUtcNow();
    }
}

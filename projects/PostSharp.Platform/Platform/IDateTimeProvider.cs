using System;

namespace PostSharp.Platform
{
    /// <summary>
    /// Gives the current date and time.
    /// </summary>
    public interface IDateTimeProvider : ISystemService
    {
        DateTime GetCurrentDateTime();
    }
}

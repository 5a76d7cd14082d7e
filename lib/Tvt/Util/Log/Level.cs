namespace Tvt.Util.Log
{
    /// <summary>
    /// Severity of a log record, from the most detailed to the most serious.
    /// </summary>
    public enum Level
    {
        /// <summary>Detailed trace information.</summary>
        Fine,
        /// <summary>Normal progress information.</summary>
        Info,
        /// <summary>Something unexpected that the program survives.</summary>
        Warning,
        /// <summary>A failure.</summary>
        ERROR
    }
}

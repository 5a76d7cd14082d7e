using System;

namespace Tvsu.Sdk.Exceptions
{
    /// <summary>
    /// Another instance of the engine is running.
    /// </summary>
    [Serializable]
    public class AnotherInstanceRunningException : Exception
    {
    }
}

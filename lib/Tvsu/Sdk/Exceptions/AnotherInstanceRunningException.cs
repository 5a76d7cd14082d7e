namespace Tvsu.Sdk.Exceptions
{
    using System;

    /// <summary>
    /// Another instance of the engine is running.
    /// </summary>
    [Serializable]
    public class AnotherInstanceRunningException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public AnotherInstanceRunningException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public AnotherInstanceRunningException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public AnotherInstanceRunningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace Tvt.UNC_Authenticator
{
    using System;

    /// <summary>
    /// The local (UNC) repository or the user-context process cannot be reached.
    /// </summary>
    [Serializable]
    public class ConnectionFailureException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public ConnectionFailureException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public ConnectionFailureException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public ConnectionFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

using System;

namespace Tvt.UNC_Authenticator
{
    /// <summary>
    /// The local (UNC) repository or the user-context process cannot be reached.
    /// </summary>
    [Serializable]
    public class ConnectionFailureException : Exception
    {
        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public ConnectionFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

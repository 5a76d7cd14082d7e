namespace Tvsu.Engine
{
    using System;

    /// <summary>
    /// The user cancelled the running task.
    /// </summary>
    [Serializable]
    public class UserCancelException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public UserCancelException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public UserCancelException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public UserCancelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The hosted repository could not be used.
    /// </summary>
    [Serializable]
    public class HostedRepositoryException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public HostedRepositoryException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public HostedRepositoryException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public HostedRepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace Tvsu.Engine.Process
{
    using System;

    /// <summary>
    /// The engine must restart the application (a new client or EULA was accepted).
    /// </summary>
    [Serializable]
    public class RestartNeededException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public RestartNeededException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public RestartNeededException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public RestartNeededException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Gathering the system data failed.
    /// </summary>
    [Serializable]
    public class EgatherException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public EgatherException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public EgatherException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public EgatherException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The mapping step of the search failed.
    /// </summary>
    [Serializable]
    public class MappingInterfaceException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public MappingInterfaceException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public MappingInterfaceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public MappingInterfaceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The handshake step of the search failed.
    /// </summary>
    [Serializable]
    public class HelloProcessException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public HelloProcessException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public HelloProcessException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public HelloProcessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The help-center service is disabled.
    /// </summary>
    [Serializable]
    public class HelpCenterServiceDisableException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public HelpCenterServiceDisableException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public HelpCenterServiceDisableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public HelpCenterServiceDisableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The help-center server does not use HTTPS.
    /// </summary>
    [Serializable]
    public class HelpCenterInvalidServerException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public HelpCenterInvalidServerException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public HelpCenterInvalidServerException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public HelpCenterInvalidServerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

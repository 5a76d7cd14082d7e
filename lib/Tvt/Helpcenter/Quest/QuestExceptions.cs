namespace Tvt.Helpcenter.Quest
{
    using System;

    /// <summary>
    /// No update applies to this system.
    /// </summary>
    [Serializable]
    public class NoResultsFoundException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public NoResultsFoundException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public NoResultsFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public NoResultsFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The update catalog was not found.
    /// </summary>
    [Serializable]
    public class CatalogNotFoundException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public CatalogNotFoundException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public CatalogNotFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public CatalogNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The catalog descriptor was not found.
    /// </summary>
    [Serializable]
    public class CatalogDescNotFoundException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public CatalogDescNotFoundException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public CatalogDescNotFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public CatalogDescNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The catalog descriptor is empty.
    /// </summary>
    [Serializable]
    public class CatalogDescEmptyException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public CatalogDescEmptyException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public CatalogDescEmptyException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public CatalogDescEmptyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The update catalog is corrupt (message "CRC Match Failed" when its checksum does not match).
    /// </summary>
    [Serializable]
    public class CatalogErrorException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public CatalogErrorException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public CatalogErrorException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public CatalogErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The service is unreachable or the network was interrupted.
    /// </summary>
    [Serializable]
    public class UnknownException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public UnknownException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public UnknownException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public UnknownException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

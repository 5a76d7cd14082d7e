using System;

namespace Tvt.Helpcenter.Quest
{
    /// <summary>
    /// No update applies to this system.
    /// </summary>
    [Serializable]
    public class NoResultsFoundException : Exception
    {
    }

    /// <summary>
    /// The update catalog was not found.
    /// </summary>
    [Serializable]
    public class CatalogNotFoundException : Exception
    {
        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public CatalogNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The catalog descriptor was not found.
    /// </summary>
    [Serializable]
    public class CatalogDescNotFoundException : Exception
    {
    }

    /// <summary>
    /// The catalog descriptor is empty.
    /// </summary>
    [Serializable]
    public class CatalogDescEmptyException : Exception
    {
    }

    /// <summary>
    /// The update catalog is corrupt (message "CRC Match Failed" when its checksum does not match).
    /// </summary>
    [Serializable]
    public class CatalogErrorException : Exception
    {
    }

    /// <summary>
    /// The service is unreachable or the network was interrupted.
    /// </summary>
    [Serializable]
    public class UnknownException : Exception
    {
    }
}

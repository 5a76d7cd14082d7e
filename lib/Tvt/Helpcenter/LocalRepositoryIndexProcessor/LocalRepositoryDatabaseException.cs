using System;

namespace Tvt.Helpcenter.LocalRepositoryIndexProcessor
{
    /// <summary>
    /// The index database of the local repository is missing or corrupt.
    /// </summary>
    [Serializable]
    public class LocalRepositoryDatabaseException : Exception
    {
        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public LocalRepositoryDatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

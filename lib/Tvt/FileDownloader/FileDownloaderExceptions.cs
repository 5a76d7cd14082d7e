namespace Tvt.FileDownloader
{
    using System;

    /// <summary>
    /// The certificate of the server or of a file is not trusted.
    /// </summary>
    [Serializable]
    public class CertificateValidationException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public CertificateValidationException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public CertificateValidationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public CertificateValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A download failed.
    /// </summary>
    [Serializable]
    public class DownloadException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public DownloadException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public DownloadException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public DownloadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The HTTPS connection failed.
    /// </summary>
    [Serializable]
    public class ConnectException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public ConnectException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public ConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public ConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// There is not enough disk space for the download.
    /// </summary>
    [Serializable]
    public class NotEnoughDiskSpace : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public NotEnoughDiskSpace()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public NotEnoughDiskSpace(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public NotEnoughDiskSpace(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The content server answered with a bad protocol.
    /// </summary>
    [Serializable]
    public class PackageContentServerProtocolException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public PackageContentServerProtocolException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public PackageContentServerProtocolException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public PackageContentServerProtocolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

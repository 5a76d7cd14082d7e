using System;

namespace Tvt.FileDownloader
{
    /// <summary>
    /// The certificate of the server or of a file is not trusted.
    /// </summary>
    [Serializable]
    public class CertificateValidationException : Exception
    {
    }

    /// <summary>
    /// A download failed.
    /// </summary>
    [Serializable]
    public class DownloadException : Exception
    {
    }

    /// <summary>
    /// The HTTPS connection failed.
    /// </summary>
    [Serializable]
    public class ConnectException : Exception
    {
    }

    /// <summary>
    /// There is not enough disk space for the download.
    /// </summary>
    [Serializable]
    public class NotEnoughDiskSpace : Exception
    {
    }

    /// <summary>
    /// The content server answered with a bad protocol.
    /// </summary>
    [Serializable]
    public class PackageContentServerProtocolException : Exception
    {
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tvsu.Util.Log;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// The trust of a file's code signature.
    /// </summary>
    public enum TrustStatus
    {
        /// <summary>
        /// The file is signed and the signer's certificate chain is valid.
        /// </summary>
        Trusted,

        /// <summary>
        /// The file is signed but the signer's certificate chain is not valid.
        /// </summary>
        NotTrusted,

        /// <summary>
        /// The file is missing or carries no readable signature.
        /// </summary>
        NotSigned
    }

    /// <summary>
    /// Checks the Authenticode signature of files.
    /// </summary>
    public static class FileValidator
    {
        /// <summary>
        /// Returns the trust of the Authenticode signature of the file at filePath.
        /// </summary>
        public static TrustStatus GetTrustStatus(string filePath)
        {
            if (!File.Exists(filePath))
            {
                TvsuLogger.Instance.Info("Signature check: file not found " + filePath);
                return TrustStatus.NotSigned;
            }
            X509Certificate2 signer;
            try
            {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (CryptographicException e)
            {
                TvsuLogger.Instance.Info("Signature check: no signature in " + filePath, e);
                return TrustStatus.NotSigned;
            }
            using (X509Chain chain = new X509Chain())
            {
                if (chain.Build(signer))
                {
                    return TrustStatus.Trusted;
                }
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    TvsuLogger.Instance.Info("Signature check: " + filePath + " " + status.Status + " " + status.StatusInformation);
                }
                return TrustStatus.NotTrusted;
            }
        }
    }
}

namespace Tvt.ConnectionSettings
{
    using System;

    /// <summary>
    /// The proxy credentials are wrong or missing.
    /// </summary>
    [Serializable]
    public class ProxyAuthenticationException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public ProxyAuthenticationException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public ProxyAuthenticationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public ProxyAuthenticationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The user cancelled the proxy credentials prompt.
    /// </summary>
    [Serializable]
    public class ProxyAuthenticationCanceledException : ProxyAuthenticationException
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public ProxyAuthenticationCanceledException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public ProxyAuthenticationCanceledException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public ProxyAuthenticationCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The proxy server cannot be reached.
    /// </summary>
    [Serializable]
    public class ProxyConnectionException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public ProxyConnectionException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public ProxyConnectionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public ProxyConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The SOCKS server cannot be reached.
    /// </summary>
    [Serializable]
    public class SocksConnectionException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public SocksConnectionException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public SocksConnectionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public SocksConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The proxy auto-configuration script failed.
    /// </summary>
    [Serializable]
    public class AutoScriptEvaluationException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message.
        /// </summary>
        public AutoScriptEvaluationException()
        {
        }

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public AutoScriptEvaluationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public AutoScriptEvaluationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

using System;

namespace Tvt.ConnectionSettings
{
    /// <summary>
    /// The proxy credentials are wrong or missing.
    /// </summary>
    [Serializable]
    public class ProxyAuthenticationException : Exception
    {
    }

    /// <summary>
    /// The user cancelled the proxy credentials prompt.
    /// </summary>
    [Serializable]
    public class ProxyAuthenticationCanceledException : ProxyAuthenticationException
    {
    }

    /// <summary>
    /// The proxy server cannot be reached.
    /// </summary>
    [Serializable]
    public class ProxyConnectionException : Exception
    {
    }

    /// <summary>
    /// The SOCKS server cannot be reached.
    /// </summary>
    [Serializable]
    public class SocksConnectionException : Exception
    {
    }

    /// <summary>
    /// The proxy auto-configuration script failed.
    /// </summary>
    [Serializable]
    public class AutoScriptEvaluationException : Exception
    {
    }
}

using System;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// The engine must restart the application (a new client or EULA was accepted).
    /// </summary>
    [Serializable]
    public class RestartNeededException : Exception
    {
    }

    /// <summary>
    /// Gathering the system data failed.
    /// </summary>
    [Serializable]
    public class EgatherException : Exception
    {
    }

    /// <summary>
    /// The mapping step of the search failed.
    /// </summary>
    [Serializable]
    public class MappingInterfaceException : Exception
    {
    }

    /// <summary>
    /// The handshake step of the search failed.
    /// </summary>
    [Serializable]
    public class HelloProcessException : Exception
    {
    }

    /// <summary>
    /// The help-center service is disabled.
    /// </summary>
    [Serializable]
    public class HelpCenterServiceDisableException : Exception
    {
    }

    /// <summary>
    /// The help-center server does not use HTTPS.
    /// </summary>
    [Serializable]
    public class HelpCenterInvalidServerException : Exception
    {
    }
}

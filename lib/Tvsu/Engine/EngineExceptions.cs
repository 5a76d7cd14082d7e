using System;

namespace Tvsu.Engine
{
    /// <summary>
    /// The user cancelled the running task.
    /// </summary>
    [Serializable]
    public class UserCancelException : Exception
    {
    }

    /// <summary>
    /// The hosted repository could not be used.
    /// </summary>
    [Serializable]
    public class HostedRepositoryException : Exception
    {
    }
}

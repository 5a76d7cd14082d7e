using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Common.tvt_util
{
    /// <summary>
    /// Opens folders to all users.
    /// </summary>
    public static class DirPrivilege
    {
        /// <summary>
        /// Creates the folder when needed and grants the Users group full control, inherited by
        /// files and sub folders. Returns false with an error code (the HRESULT of the failure)
        /// when the folder or its access rights cannot be set.
        /// </summary>
        public static bool SetDirectoryPrivilege(string path, ref int resultCode)
        {
            try
            {
                DirectoryInfo dir = Directory.CreateDirectory(path);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                DirectorySecurity security = dir.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                dir.SetAccessControl(security);
                resultCode = 0;
                return true;
            }
            catch (Exception e)
            {
                resultCode = Marshal.GetHRForException(e);
                return false;
            }
        }
    }
}

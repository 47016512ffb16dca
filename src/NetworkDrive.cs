using System.ComponentModel;
using AutoMate.Common.Win32Helpers;

namespace AutoMate.Utilities.v11
{
    /// <summary>
    /// Connects a share such as \\MACHINE\c$ to a local drive letter such as D: through the
    /// Windows networking API. A failed call throws a Win32Exception with the error code.
    /// </summary>
    class NetworkDrive
    {
        /// <summary>
        /// Cancels the connection in UnMapDrive even when files on it are still open.
        /// </summary>
        internal bool Force { get; set; }
        internal string ShareName { get; set; }
        internal string LocalDrive { get; set; }

        internal void MapDrive(string username, string password)
        {
            var resource = new NativeMethods.NETRESOURCE();
            resource.dwType = NativeMethods.RESOURCETYPE_DISK;
            resource.lpLocalName = LocalDrive;
            resource.lpRemoteName = ShareName;
            ThrowOnError(NativeMethods.WNetAddConnection2(ref resource, password, username, 0));
        }

        internal void UnMapDrive()
        {
            ThrowOnError(NativeMethods.WNetCancelConnection2(LocalDrive, 0, Force));
        }

        private static void ThrowOnError(int result)
        {
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }
    }
}

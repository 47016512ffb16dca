/*
 * Declares the mpr.dll functions that add and cancel a network drive connection, together with the
 * NETRESOURCE structure that the add call reads.
 */
using System.Runtime.InteropServices;

namespace AutoMate.Common.Win32Helpers
{
    /// <summary>
    /// The Windows networking functions of mpr.dll that NetworkDrive calls.
    /// </summary>
    static class NativeMethods
    {
        internal const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// Sequential layout keeps the fields in the order of the Windows NETRESOURCE structure.
        /// CharSet.Auto marshals the strings as UTF-16, which matches the wide-character functions
        /// that the imports bind to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        internal static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        internal static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}

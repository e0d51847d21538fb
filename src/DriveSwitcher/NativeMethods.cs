/*
 * Declares the Win32 functions, constants and structs for reading, adding and cancelling network
 * drive connections, for enumerating and deleting network uses, for querying and defining DOS
 * device names, and for telling the shell that a drive was added or removed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DriveSwitcher
{
    /// <summary>The Windows calls behind DriveManager: network connections, DOS devices and Explorer's refresh.</summary>
    internal static class NativeMethods
    {
        public const int NO_ERROR = 0;
        public const int ERROR_CONNECTION_UNAVAIL = 1201;
        public const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
        public const int RESOURCETYPE_DISK = 0x1;
        public const int CONNECT_UPDATE_PROFILE = 0x1;
        /// <summary>
        /// Passed as the preferred maximum size so NetUseEnum allocates a buffer large enough for
        /// every entry in one call.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;
        public const int USE_LOTS_OF_FORCE = 2;
        public const int SHCNE_DRIVEADD = 0x100;
        public const int SHCNE_DRIVEREMOVED = 0x80;
        public const int SHCNF_PATHW = 0x5;

        /// <summary>
        /// Sequential Unicode layout must match the Win32 field order, because reordering or
        /// retyping a field breaks the marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NETRESOURCE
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

        /// <summary>
        /// Matches a level-0 entry, so the buffer from NetUseEnum can be read as consecutive
        /// entries of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USE_INFO_0
        {
            public string ui0_local;
            public string ui0_remote;
        }

        /// <summary>
        /// The length is in characters and goes both ways: it carries the buffer capacity in and
        /// can return the size needed.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, ref int lpnLength);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword,
                                                    string lpUserName, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        /// <summary>
        /// Returns the count of characters written, or zero on failure. SetLastError lets
        /// Marshal.GetLastWin32Error read the reason.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, [Out] char[] lpTargetPath, int ucchMax);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DefineDosDevice(int dwFlags, string lpDeviceName, string lpTargetPath);

        /// <summary>
        /// The buffer returned through BufPtr is allocated by the system and must be released with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetUseEnum(string UncServerName, int LevelFlags, out IntPtr BufPtr,
                                            int PreferedMaximumSize, out int EntriesRead,
                                            out int TotalEntries, ref int ResumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetUseDel(string UncServerName, string UseName, int ForceLevelFlags);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// With SHCNF_PATHW, dwItem1 is read as a wide-character path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotify(int wEventId, int uFlags, string dwItem1, IntPtr dwItem2);
    }
}

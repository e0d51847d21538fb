/*
 * Classifies Windows drive letters and switches them between network shares and local folders.
 * GetLetterInfo reads a letter's state, first from the network provider and then from the DOS
 * device table. UseNetwork and UseLocalFolder each read that state and return early if it already
 * matches. Otherwise they refuse letters held by something else, call Release, and then create the
 * new mapping. Release re-reads the state on every pass and only undoes network connections and
 * folder definitions. DisconnectServer runs when a second login to the same server is refused, and
 * every change is logged and announced to the shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DriveSwitcher
{
    /// <summary>
    /// Free means QueryDosDevice knows no mapping. Other is anything that is neither a network
    /// connection nor a \??\ folder definition, and callers treat it as off limits.
    /// </summary>
    public enum LetterState { Free, Network, Folder, Other }

    public partial class LetterInfo
    {
        /// <summary>
        /// Target stays null for Free, and Unavailable is only ever set true by the
        /// WNetGetConnection branch.
        /// </summary>
        public LetterState State { get; set; }

        /// <summary>Where the network letter points - e.g. \\server\share (may be "Unavailable").</summary>
        public string Target { get; set; }

        /// <summary>A network letter that has gone ghost (Windows calls this "disconnected").</summary>
        public bool Unavailable { get; set; }
    }

    public static class DriveManager
    {
        // ---------------------------------------------------------------- inspect

        public static LetterInfo GetLetterInfo(string letter)
        {
            // letter is a bare letter such as D; the Win32 calls here want the D: form.
            string drive = letter + ":";

            // 1. A network mapping created through WNetAddConnection - this is the one that
            //    goes "Disconnected but reconnectable". WNetGetConnection still answers for it
            //    even when the share is gone.
            var target = new StringBuilder(1024);
            // size is passed in as the buffer capacity in characters; a longer target returns an
            // error other than the two accepted below and falls through to QueryDosDevice.
            int size = target.Capacity;
            int err = NativeMethods.WNetGetConnection(drive, target, ref size);
            // ERROR_CONNECTION_UNAVAIL means the letter is remembered but not currently connected.
            // It still counts as Network, with Unavailable set so UseNetwork rebuilds it instead
            // of treating it as done.
            if (err == NativeMethods.NO_ERROR || err == NativeMethods.ERROR_CONNECTION_UNAVAIL)
                return new LetterInfo
                {
                    State = LetterState.Network,
                    Target = target.ToString(),
                    Unavailable = err != NativeMethods.NO_ERROR
                };

            // 2. Otherwise look at what QueryDosDevice says the letter points at.
            char[] buf = new char[2048];
            // n is the count of characters written, a list of null-ended strings; 0 means the
            // letter has no definition or the call failed, and either is reported as Free.
            uint n = NativeMethods.QueryDosDevice(drive, buf, buf.Length);
            if (n == 0) return new LetterInfo { State = LetterState.Free };

            // The first string is the definition currently in effect; older definitions stacked
            // beneath it are ignored here.
            string mapping = new string(buf, 0, (int)n).Split('\0')[0];

            // \??\D:\SomeFolder - this app's doing
            if (mapping.StartsWith(@"\??\", StringComparison.Ordinal))
            {
                // Example: \??\D:\Data gives D:\Data, and \??\UNC\srv\share becomes \\srv\share.
                string folder = mapping.Substring(4);
                if (folder.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
                    folder = @"\\" + folder.Substring(4);
                return new LetterInfo { State = LetterState.Folder, Target = folder };
            }

            // \Device\LanmanRedirector\;D:0abc\server\share, \Device\...\Mup\server\share -
            // left behind by another program, or a ghost whose server answers again
            if (mapping.IndexOf("LanmanRedirector", StringComparison.OrdinalIgnoreCase) >= 0
                || mapping.StartsWith(@"\Device\Mup", StringComparison.OrdinalIgnoreCase))
                return new LetterInfo { State = LetterState.Network, Target = mapping };

            return new LetterInfo { State = LetterState.Other, Target = mapping };
        }

        // ---------------------------------------------------------------- set

        /// <summary>
        /// Make a letter a network connection.
        /// Returns a short status - "Connected to" and the share.
        /// </summary>
        public static string UseNetwork(DriveConfig d, string userName, string password,
                                        ref bool disconnectedOthers)
        {
            string drive = d.Letter + ":";
            // A live connection to the same share is left untouched, and SamePath ignores case and
            // trailing backslashes. An Unavailable one falls through and is rebuilt.
            var cur = GetLetterInfo(d.Letter);

            if (cur.State == LetterState.Network && !cur.Unavailable
                && SamePath(cur.Target, d.NetworkPath))
                return "Connected to " + d.NetworkPath;

            // Release only clears Network and Folder states, so an Other letter is refused before
            // anything changes.
            if (cur.State == LetterState.Other)
                throw new InvalidOperationException(drive +
                    " is used by a local disk. Choose another letter.");

            // Clear whatever this app had before, then connect properly
            Release(d.Letter);

            // Trailing backslashes are trimmed, so \\srv\share\ connects as \\srv\share.
            var nr = new NativeMethods.NETRESOURCE
            {
                dwType = NativeMethods.RESOURCETYPE_DISK,
                lpLocalName = drive,
                lpRemoteName = d.NetworkPath.TrimEnd('\\')
            };

            // A blank user name sends null for both user and password, so the connection uses the
            // current Windows login; a password typed without a user name is ignored.
            string user = string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
            string pass = user == null ? null : password;

            int err = NativeMethods.WNetAddConnection2(ref nr, pass, user, 0);

            if (err == NativeMethods.ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                // Only one login per server is allowed - drop the existing connections
                // to it and try again.
                string host = HostOf(d.NetworkPath);
                // disconnectedOthers is only ever set to true, never reset, so the caller can
                // collect it across several letters.
                var dropped = DisconnectServer(host);
                disconnectedOthers = true;

                Log.Write(drive + ": " + host + " was already connected under a different login. "
                          + "Force-disconnected " + (dropped.Count > 0 ? string.Join(", ", dropped)
                                                                       : "nothing found to disconnect") + ".");

                // Retried exactly once; a second conflict gets its own message below.
                err = NativeMethods.WNetAddConnection2(ref nr, pass, user, 0);
            }

            if (err == NativeMethods.ERROR_SESSION_CREDENTIAL_CONFLICT)
                throw new InvalidOperationException(
                    "Could not connect " + drive + ": Windows still has a connection to " +
                    HostOf(d.NetworkPath) + " under a different login, even after " +
                    "force-disconnecting everything on it. Another program may be reconnecting " +
                    "it; signing out and back in clears it.");

            if (err != NativeMethods.NO_ERROR)
                throw new InvalidOperationException(
                    "Could not connect " + drive + " to " + d.NetworkPath + ": " +
                    new Win32Exception(err).Message);

            // Lets Explorer know the drive appeared so open windows refresh.
            Notify(NativeMethods.SHCNE_DRIVEADD, drive);
            Log.Write(drive + " mapped to " + d.NetworkPath);
            return "Connected to " + d.NetworkPath;
        }

        /// <summary>Point the letter at an ordinary local folder.</summary>
        public static string UseLocalFolder(DriveConfig d)
        {
            string drive = d.Letter + ":";

            if (string.IsNullOrWhiteSpace(d.LocalFolder))
                throw new InvalidOperationException(drive + " has no local folder set.");

            // GetFullPath resolves a relative setting against the process's current directory.
            // CreateDirectory does nothing for an existing folder and ensures the letter never
            // points at a missing one.
            string folder = Path.GetFullPath(d.LocalFolder.Trim());
            Directory.CreateDirectory(folder);

            // Read after normalising so the comparison matches the full path GetLetterInfo reports
            // once the \??\ prefix is stripped.
            var cur = GetLetterInfo(d.Letter);
            if (cur.State == LetterState.Folder && SamePath(cur.Target, folder))
                return "Using local folder " + folder;

            if (cur.State == LetterState.Other)
                throw new InvalidOperationException(drive +
                    " is used by a local disk. Choose another letter.");

            // Clears a previous connection or folder definition first; DefineDosDevice would
            // otherwise stack the new folder on top of the old one.
            Release(d.Letter);

            // No DDD_RAW_TARGET_PATH, so the path is normalised (\??\D:\Folder, not \DosDevices\)
            if (!NativeMethods.DefineDosDevice(0, drive, folder))
                throw new InvalidOperationException("Could not point " + drive + " at " + folder +
                    ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

            Notify(NativeMethods.SHCNE_DRIVEADD, drive);
            Log.Write(drive + " pointed at local folder " + folder);
            return "Using local folder " + folder;
        }

        // ---------------------------------------------------------------- remove

        /// <summary>Remove whatever this app created for the letter, and nothing else.</summary>
        public static void Release(string letter)
        {
            string drive = letter + ":";
            // Records that something was removed, so the shell notification and log line happen
            // once, after the loop.
            bool done = false;

            // may need two goes if Explorer has a connection to it open
            for (int pass = 0; pass < 5; pass++)
            {
                // Re-read on every pass because a removal can leave another mapping showing, such
                // as an older stacked definition. Up to five passes peel these until the letter is
                // Free or Other, which ends the loop.
                var cur = GetLetterInfo(letter);

                if (cur.State == LetterState.Network)
                {
                    // The first try also drops the remembered entry from the user profile; if it
                    // fails, the second cancels only the live connection. Both force it closed
                    // despite open files.
                    int err = NativeMethods.WNetCancelConnection2(drive,
                                  NativeMethods.CONNECT_UPDATE_PROFILE, true);   // force
                    if (err != NativeMethods.NO_ERROR)
                        err = NativeMethods.WNetCancelConnection2(drive, 0, true);

                    if (err != NativeMethods.NO_ERROR)
                        throw new InvalidOperationException(
                            "Could not disconnect " + drive + ": " + new Win32Exception(err).Message);

                    done = true;
                }
                else if (cur.State == LetterState.Folder)
                {
                    // No RAW flag -> removes only the mapping this app made
                    if (!NativeMethods.DefineDosDevice(2, drive, null))
                        throw new InvalidOperationException(
                            "Could not remove " + drive + ": " + new Win32Exception(
                                Marshal.GetLastWin32Error()).Message);

                    done = true;
                }
                else break;
            }

            if (done)
            {
                Notify(NativeMethods.SHCNE_DRIVEREMOVED, drive);
                Log.Write(drive + " released");
            }
        }

        /// <summary>
        /// Disconnect every mapping to a server, and forget anything Windows has remembered.
        /// </summary>
        public static List<string> DisconnectServer(string host)
        {
            // Returns a description of each dropped item for UseNetwork's log line; an empty host
            // touches nothing.
            var dropped = new List<string>();
            if (string.IsNullOrEmpty(host)) return dropped;

            // Connections that go through the redirector, mapped or not - includes "ghost"
            // mappings whose drive letter is already gone.
            foreach (var u in ListConnections())
            {
                // HostOf gives null for a remote name that isn't a UNC path, so such entries never
                // match the non-empty host.
                if (!string.Equals(HostOf(u.ui0_remote), host, StringComparison.OrdinalIgnoreCase))
                    continue;

                bool hasDrive = !string.IsNullOrEmpty(u.ui0_local);
                // A connection with a drive letter is cancelled by its letter; a letterless
                // \\srv\share session only has its remote name to go by.
                string handle = hasDrive ? u.ui0_local : u.ui0_remote;

                // -1 is only a marker that sends letterless connections straight to NetUseDel;
                // each later attempt runs only if the one before failed.
                int err = hasDrive
                    ? NativeMethods.WNetCancelConnection2(handle, NativeMethods.CONNECT_UPDATE_PROFILE, true)
                    : -1;
                if (err != NativeMethods.NO_ERROR)
                    err = NativeMethods.NetUseDel(null, handle, NativeMethods.USE_LOTS_OF_FORCE);
                if (err != NativeMethods.NO_ERROR)
                    err = NativeMethods.WNetCancelConnection2(handle, 0, true);

                if (err == NativeMethods.NO_ERROR)
                {
                    dropped.Add(hasDrive ? u.ui0_local + " (" + u.ui0_remote + ")" : u.ui0_remote);
                    // ui0_local is trimmed of any colon and given exactly one back, producing the
                    // D: form Notify expects.
                    if (hasDrive) Notify(NativeMethods.SHCNE_DRIVEREMOVED, u.ui0_local.TrimEnd(':') + ":");
                }
                else
                    Log.Write("Could not disconnect " + handle + ": " + new Win32Exception(err).Message);
            }

            // Connections Windows remembered from an earlier login and offers to restore
            // - stale credentials left behind is what creates the conflict in the first place.
            try
            {
                // HKCU\Network holds one subkey per remembered letter, with the share in
                // RemotePath; it is opened writable so those subkeys can be deleted.
                using (var root = Registry.CurrentUser.OpenSubKey("Network", writable: true))
                {
                    if (root != null)
                        foreach (string name in root.GetSubKeyNames())
                        {
                            string remembered;
                            using (var k = root.OpenSubKey(name))
                                remembered = k?.GetValue("RemotePath") as string;

                            // A key without RemotePath yields null, which never matches.
                            if (!string.Equals(HostOf(remembered), host, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Result ignored because the letter may not be connected at all;
                            // deleting the key below removes the remembered entry either way.
                            NativeMethods.WNetCancelConnection2(name + ":",
                                                               NativeMethods.CONNECT_UPDATE_PROFILE, true);
                            root.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
                            dropped.Add("remembered " + name.ToUpperInvariant() + ": (" + remembered + ")");
                        }
                }
            }
            catch (Exception ex)
            {
                // Registry failures are logged and swallowed so the live disconnects above are
                // still returned.
                Log.Write("Could not clear remembered mappings: " + ex.Message);
            }

            return dropped;
        }

        // ---------------------------------------------------------------- helpers

        private static List<NativeMethods.USE_INFO_0> ListConnections()
        {
            var result = new List<NativeMethods.USE_INFO_0>();
            int resume = 0;

            // Level 0 gives only local and remote names. MAX_PREFERRED_LENGTH asks for all entries
            // in one buffer, so resume is not looped on, and any error returns an empty list.
            int err = NativeMethods.NetUseEnum(null, 0, out IntPtr buffer,
                                               NativeMethods.MAX_PREFERRED_LENGTH,
                                               out int read, out _, ref resume);
            try
            {
                if (err != NativeMethods.NO_ERROR) return result;

                // Entries lie back to back, so entry i is at buffer + i * size; each is copied
                // into a managed struct before the buffer is freed.
                int size = Marshal.SizeOf(typeof(NativeMethods.USE_INFO_0));
                for (int i = 0; i < read; i++)
                    result.Add((NativeMethods.USE_INFO_0)Marshal.PtrToStructure(
                        new IntPtr(buffer.ToInt64() + i * size), typeof(NativeMethods.USE_INFO_0)));
            }
            finally
            {
                // Freed in finally even if copying throws; NetUseEnum allocated it, so it goes
                // back through NetApiBufferFree.
                if (buffer != IntPtr.Zero) NativeMethods.NetApiBufferFree(buffer);
            }
            return result;
        }

        /// <summary>"\\laptop\Driveswitcher" -> "laptop", "\\192.168.1.110\x" -> "192.168.1.110".</summary>
        public static string HostOf(string uncPath)
        {
            // Anything not starting with two backslashes gives null; \\srv with no share part
            // gives srv.
            if (string.IsNullOrEmpty(uncPath) || !uncPath.StartsWith(@"\\")) return null;
            var rest = uncPath.Substring(2);
            int i = rest.IndexOf('\\');
            return i < 0 ? rest : rest.Substring(0, i);
        }

        /// <summary>
        /// Example: "\\srv\Share\ " equals "\\SRV\share"; a null on either side is never equal,
        /// even to another null.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            if (a == null || b == null) return false;
            return string.Equals(a.Trim().TrimEnd('\\'), b.Trim().TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exceptions are swallowed so a shell refresh failure does not turn a completed mapping
        /// change into an error.
        /// </summary>
        private static void Notify(int eventId, string device)
        {
            try
            {
                // The path needs a trailing backslash for change notifications
                NativeMethods.SHChangeNotify(eventId, NativeMethods.SHCNF_PATHW,
                                             device + "\\", IntPtr.Zero);
            }
            catch { }
        }
    }
}

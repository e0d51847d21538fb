/*
 * Holds the program's settings and reads and writes them as XML with XmlSerializer, in a file
 * under the user's roaming application data folder. Load deserializes the file and turns the
 * single-server layout into a location named "Home". It then keeps a copy of the file and saves
 * the new form. Any read error falls back to defaults. Save writes to a temporary file and swaps
 * it in. Clone gives callers a copy whose locations and drives can be edited apart from this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DriveSwitcher
{
    public class AppConfig
    {
        public static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "DriveSwitcher");
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "config.xml"); }
        }

        /// <summary>
        /// These defaults also apply when the file lacks the element, because XmlSerializer creates
        /// the object with them before filling in what it finds.
        /// </summary>
        public int CheckIntervalSeconds { get; set; } = 30;
        public bool StartWithWindows { get; set; } = true;

        public List<SiteConfig> Locations { get; set; } = new List<SiteConfig>();

        /// <summary>True when at least one location has a server to connect to.</summary>
        [XmlIgnore]
        public bool IsServerConfigured
        {
            get { return Locations.Any(l => l.IsConfigured); }
        }

        [XmlIgnore]
        public IEnumerable<(SiteConfig Site, DriveConfig Drive)> AllDrives
        {
            get
            {
                // Yields each drive paired with its location, in location order and then drive
                // order, so a letter can appear more than once.
                return Locations.SelectMany(l => l.Drives.Select(d => (Site: l, Drive: d)));
            }
        }

        #region Version 1 compatibility

        /// <summary>
        /// These read the top-level elements of the single-server file, so MigrateFromSingleServer
        /// can move them into a location.
        /// </summary>
        [XmlElement("ServerName")] public string OldServerName { get; set; }
        [XmlElement("ServerIp")] public string OldServerIp { get; set; }
        [XmlElement("Port")] public int? OldPort { get; set; }
        [XmlElement("UserName")] public string OldUserName { get; set; }
        [XmlElement("EncryptedPassword")] public string OldEncryptedPassword { get; set; }
        [XmlElement("RequireNameMatch")] public bool? OldRequireNameMatch { get; set; }
        [XmlArray("Drives")] public List<DriveConfig> OldDrives { get; set; }

        /// <summary>
        /// XmlSerializer calls ShouldSerialize&lt;Name&gt; before writing a member, and false here
        /// means these elements are read but never written back.
        /// </summary>
        public bool ShouldSerializeOldServerName() { return false; }
        public bool ShouldSerializeOldServerIp() { return false; }
        public bool ShouldSerializeOldPort() { return false; }
        public bool ShouldSerializeOldUserName() { return false; }
        public bool ShouldSerializeOldEncryptedPassword() { return false; }
        public bool ShouldSerializeOldRequireNameMatch() { return false; }
        public bool ShouldSerializeOldDrives() { return false; }

        private bool MigrateFromSingleServer()
        {
            bool hadOldServer =
                !string.IsNullOrWhiteSpace(OldServerName) ||
                !string.IsNullOrWhiteSpace(OldServerIp) ||
                (OldDrives != null && OldDrives.Count > 0);

            // A location is built only when none exist yet. If the file already has locations, the
            // old values are dropped, but the method still returns true, so Load rewrites the file
            // without them.
            if (Locations.Count == 0 && hadOldServer)
            {
                SiteConfig site = new SiteConfig
                {
                    Name = "Home",
                    ServerName = OldServerName ?? "",
                    Port = OldPort ?? 445,
                    RequireNameMatch = OldRequireNameMatch ?? true,
                    UserName = OldUserName ?? "",
                    EncryptedPassword = OldEncryptedPassword ?? "",
                    Drives = OldDrives ?? new List<DriveConfig>(),
                };
                if (!string.IsNullOrWhiteSpace(OldServerIp)) site.ServerIps.Add(OldServerIp.Trim());
                Locations.Add(site);
            }

            // Cleared on every call, whether or not a location was built.
            OldServerName = OldServerIp = OldUserName = OldEncryptedPassword = null;
            OldPort = null;
            OldRequireNameMatch = null;
            OldDrives = null;
            return hadOldServer;
        }

        #endregion

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    AppConfig config;
                    using (FileStream stream = File.OpenRead(FilePath))
                    {
                        config = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(stream);
                    }

                    // The original is first copied to config.v1.xml, and a failed copy is ignored.
                    // If Save then throws, the outer catch handles it like an unreadable file and
                    // returns defaults.
                    if (config.MigrateFromSingleServer())
                    {
                        try
                        {
                            File.Copy(FilePath, Path.Combine(Folder, "config.v1.xml"), true);
                        }
                        catch
                        {
                        }

                        config.Save();
                        Log.Write("Settings moved to the new multi-location format (your server is now the location \"Home\").");
                    }

                    return config;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Could not read settings, starting fresh: " + ex.Message);
                // Keeps the unreadable file as config.xml.bad, overwriting any earlier one. A
                // failure of this copy is ignored.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
            return new AppConfig();
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Serializing into a temporary file means a failure while writing leaves the existing
            // config.xml untouched.
            string tempPath = FilePath + ".tmp";
            using (FileStream stream = File.Create(tempPath))
            {
                new XmlSerializer(typeof(AppConfig)).Serialize(stream, this);
            }

            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(FilePath))
            {
                File.Replace(tempPath, FilePath, null);
            }
            else
            {
                File.Move(tempPath, FilePath);
            }
        }

        public SiteConfig FindLocation(string id)
        {
            return Locations.FirstOrDefault(l => l.Id == id);
        }

        public AppConfig Clone()
        {
            // MemberwiseClone copies the scalar settings. Locations is replaced by per-location
            // clones, so edits to the copy do not reach this instance.
            AppConfig copy = (AppConfig)MemberwiseClone();
            copy.Locations = Locations.Select(l => l.Clone()).ToList();
            return copy;
        }
    }
}

/*
 * Describes one location: how to reach its server, the credentials to use and the drives mapped
 * there, serialized inside AppConfig. The password is kept only encrypted, and the Password
 * property decrypts or encrypts it on each access.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DriveSwitcher
{
    /// <summary>One place you work from - your office, a customer site - with its own server.</summary>
    public class SiteConfig
    {
        /// <summary>
        /// Each new instance gets a random 32-character hexadecimal Id. A deserialized one takes
        /// the stored Id, which FindLocation and the drive dialog match against.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";

        public string ServerName { get; set; } = "";

        [XmlArrayItem("Ip")]
        public List<string> ServerIps { get; set; } = new List<string>();

        public int Port { get; set; } = 445;
        public bool RequireNameMatch { get; set; } = true;

        public string UserName { get; set; } = "";

        public string EncryptedPassword { get; set; } = "";

        [XmlIgnore]
        public string Password
        {
            get { return Secret.Decrypt(EncryptedPassword); }
            set { EncryptedPassword = Secret.Encrypt(value); }
        }

        public List<DriveConfig> Drives { get; set; } = new List<DriveConfig>();

        [XmlIgnore]
        public bool IsConfigured
        {
            // A server name or at least one IP is enough.
            get { return !string.IsNullOrWhiteSpace(ServerName) || ServerIps.Count > 0; }
        }

        [XmlIgnore]
        public string IpList
        {
            get { return string.Join(", ", ServerIps); }
        }

        /// <summary>
        /// Copies the IP and drive lists, so editing the copy leaves this location unchanged.
        /// </summary>
        public SiteConfig Clone()
        {
            SiteConfig copy = (SiteConfig)MemberwiseClone();
            copy.ServerIps = new List<string>(ServerIps);
            copy.Drives = Drives.Select(d => d.Clone()).ToList();
            return copy;
        }
    }
}

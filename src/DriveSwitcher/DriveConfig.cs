using System.ComponentModel;
using System.Xml.Serialization;

namespace DriveSwitcher
{
    public class DriveConfig
    {
        /// <summary>e.g. "P"</summary>
        public string Letter { get; set; } = "";

        /// <summary>Free-text label only.</summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// UNC path of the share at this location, e.g. \\FILESERVER\Projects.
        /// This is what the drive is switched to while you're at the location.
        /// </summary>
        public string NetworkPath { get; set; } = "";

        /// <summary>Local folder your sync app keeps in step with the share, e.g. C:\Sync\Projects.</summary>
        public string LocalFolder { get; set; } = "";

        [XmlIgnore]
        public string DisplayName
        {
            // Falls back to the letter, e.g. Letter "P" with a blank Name shows "P:".
            get { return (string.IsNullOrWhiteSpace(Name) ? Letter + ":" : Name); }
        }

        /// <summary>
        /// A shallow copy is enough because every member is a string.
        /// </summary>
        public DriveConfig Clone()
        {
            return (DriveConfig)MemberwiseClone();
        }
    }
}

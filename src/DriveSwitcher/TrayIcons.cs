using System.Drawing;

namespace DriveSwitcher
{
    /// <summary>
    /// The window and tray icons. The art is not drawn yet, so these are placeholders from the
    /// system's own icons: one for each state, made once and shared.
    /// </summary>
    internal static class TrayIcons
    {
        public static readonly Icon App = SystemIcons.Application;
        public static readonly Icon Unknown = SystemIcons.Question;
        public static readonly Icon Home = SystemIcons.Information;
        public static readonly Icon Away = SystemIcons.Warning;

        public static Icon For(NetLocation location) =>
            location == NetLocation.Home ? Home : location == NetLocation.Away ? Away : Unknown;
    }
}

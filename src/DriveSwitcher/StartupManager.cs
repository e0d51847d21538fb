/*
 * Adds or removes a per-user Run registry value that launches this executable with --startup at
 * sign-in, a flag Program logs and passes on. Failures are logged, not thrown.
 */
using System;
using Microsoft.Win32;

namespace DriveSwitcher
{
    internal static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DriveSwitcher";

        public static void Apply(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
                if (enable)
                    key.SetValue(ValueName, $"\"{System.Windows.Forms.Application.ExecutablePath}\" --startup");
                else
                    key.DeleteValue(ValueName, false);
            }
            catch (Exception ex)
            {
                Log.Write($"Could not update the start-with-Windows setting: {ex.Message}");
            }
        }
    }
}

/*
 * Stand-in for the ASCOM platform's Profile store and TraceLogger (no package registry serves
 * them here). Profile keeps each driver's values in the current user's registry, under
 * Software\ASCOM\<DeviceType> Drivers\<driverId> (Mono keeps that registry in files under
 * ~/.mono/registry), so what one process writes the next one reads. TraceLogger appends
 * timestamped lines to the file it is given while it is enabled.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    public class Profile : IDisposable
    {
        public string DeviceType { get; set; } = "Telescope";

        private string DriverKeyPath(string driverId)
        {
            return @"Software\ASCOM\" + DeviceType + @" Drivers\" + driverId;
        }

        /// <summary>
        /// Adds the driver's key with its description as the key's default value.
        /// </summary>
        public void Register(string driverId, string descriptiveName)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DriverKeyPath(driverId)))
            {
                key.SetValue(null, descriptiveName);
            }
        }

        /// <summary>
        /// Removes the driver's key with every value under it.
        /// </summary>
        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(DriverKeyPath(driverId), false);
        }

        /// <summary>
        /// Returns the stored text, or defaultValue when the key or the value was never written.
        /// </summary>
        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            string path = DriverKeyPath(driverId) + (string.IsNullOrEmpty(subKey) ? string.Empty : @"\" + subKey);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                object value = key?.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }

        public void WriteValue(string driverId, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DriverKeyPath(driverId)))
            {
                key.SetValue(name, value ?? string.Empty);
            }
        }

        public void Dispose()
        {
        }
    }

    public class TraceLogger : IDisposable
    {
        private readonly object _sync = new object();
        private readonly string _path;

        public TraceLogger(string logFileName, string logFileType)
        {
            _path = logFileName;
        }

        public bool Enabled { get; set; }

        public void LogMessage(string identifier, string message)
        {
            if (!Enabled)
            {
                return;
            }

            lock (_sync)
            {
                File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + identifier + " " + message + Environment.NewLine);
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}

namespace GUIWorker.Utils
{
    using System;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Keeps the add-in's settings under HKCU\Software\Contoso Labs\DalviLioArchivio.
    /// </summary>
    public static class RegistryManager
    {
        public const string KeyPath = @"Software\Contoso Labs\DalviLioArchivio";
        public const string FtpServer = "FtpServer";
        public const string FtpUser = "FtpUser";
        public const string FtpPassword = "FtpPassword";
        public const string FtpFolder = "FtpFolder";

        /// <summary>
        /// Creates the key with the archive server's defaults where a value is missing, and the
        /// working folder in %APPDATA% where the merged PDF is written.
        /// </summary>
        public static void CreatRegistryHiveIfNeeded()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                SetDefault(key, FtpServer, "localhost:2121");
                SetDefault(key, FtpUser, "dalvilio");
                SetDefault(key, FtpPassword, "dalvilio");
                SetDefault(key, FtpFolder, "archive");
            }
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "DalviLioArchivio"));
        }

        public static string GetValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        private static void SetDefault(RegistryKey key, string name, string value)
        {
            if (key.GetValue(name) == null)
            {
                key.SetValue(name, value);
            }
        }
    }
}

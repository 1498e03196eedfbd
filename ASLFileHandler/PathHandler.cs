using Microsoft.Win32;

namespace ASLFileHandler
{
    /// <summary>
    /// static class to get the path of the remote control from the registry
    /// </summary>
    public static class PathHandler
    {
        /// <summary>
        /// Path of the ASL
        /// </summary>
        private static string _path;

        /// <summary>
        /// Path of the ASL
        /// </summary>
        public static string Path { get { return _path; } }

        /// <summary>
        /// Determine if the path is accessible
        /// </summary>
        public static bool Accessible = false;

        public static void Init()
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\ASLConnector.exe");
            // A missing key or value throws here, before Accessible is set, so Accessible stays
            // false on failure.
            _path = key.GetValue("Path").ToString();
            Accessible = true;
        }
    }
}

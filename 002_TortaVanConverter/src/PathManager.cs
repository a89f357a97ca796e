/*
 * Sets the program's working folders once, at first use of the class. MainDirectory is the entry
 * assembly's folder, and Converted, Downloads and Log under it are the defaults.
 * MainWindowViewModel replaces the destination and download folders from saved state.
 */
using System.IO;
using System.Reflection;

namespace TortaVanConverter
{
    public static class PathManager
    {
        public static string MainDirectory { get; }

        public static string DestinationDirectory { get; set; }

        public static string FtpDirectory { get; set; }

        public static string LogDirectory { get; set; }

        static PathManager()
        {
            MainDirectory        = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            DestinationDirectory = Path.Combine(MainDirectory, "Converted");
            FtpDirectory         = Path.Combine(MainDirectory, "Downloads");
            LogDirectory         = Path.Combine(MainDirectory, "Log");
        }
    }
}

/*
 * Appends exception text, preceded by a timestamp, to a log file in DirectoryName. A lock makes
 * concurrent writes wait for each other. The file name is fixed on the first write of the process,
 * and any failure to create the folder or append is silently ignored.
 */
using System;
using System.Globalization;
using System.IO;

namespace TortaVanConverter
{
    public static class Log
    {
        private static readonly CultureInfo _rusCulture = CultureInfo.GetCultureInfoByIetfLanguageTag("ru-Ru");
        private static readonly object _sync = new object();
        /// <summary>
        /// Lets the name be chosen only once per process, so a run that lasts past midnight keeps
        /// writing to the first day's file.
        /// </summary>
        private static bool _firstUsed = true;

        internal static string UsedFileName { get; private set; }

        /// <summary>
        /// Uses the general date-time pattern of the Russian culture.
        /// </summary>
        private static string Date { get { return DateTime.Now.ToString(_rusCulture.DateTimeFormat); } }

        internal static void Add(Exception exception) { Write(exception.ToString()); }

        internal static void Add(string message, Exception exception)
        {
            Write(string.Format("{0}\r\n{1}", message, exception));
        }

        private static void Write(string message)
        {
            lock(_sync)
            {
                if(_firstUsed || string.IsNullOrEmpty(UsedFileName))
                {
                    _firstUsed = false;

                    // The name is "TortaVanConverter - " plus the date as dd.MM.yyyy and
                    // ExceptionExtension.
                    UsedFileName = Path.Combine(DirectoryName, string.Format("TortaVanConverter - {0:dd.MM.yyyy}{1}", DateTime.Now, ExceptionExtension));
                }

                try
                {
                    // The folder is recreated on each write if it has gone missing.
                    if(!Directory.Exists(DirectoryName)) Directory.CreateDirectory(DirectoryName);
                    File.AppendAllText(UsedFileName, Date + "\r\n" + message + "\r\n\r\n");
                }
                catch(UnauthorizedAccessException) { }
                catch { }
            }
        }

        /// <summary>
        /// Both fields are mutable. Changing them before the first write changes the file; after
        /// that, UsedFileName keeps the old name.
        /// </summary>
        internal static string DirectoryName = PathManager.LogDirectory;
        internal static string ExceptionExtension = ".exceptions.log";
    }
}

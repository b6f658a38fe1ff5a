using System;
using System.Globalization;
using System.IO;

namespace WelneLia.Helpers
{
    /// <summary>
    /// Appends errors to hub.log in the data folder, one dated line each.
    /// </summary>
    public static class ApplicationLogger
    {
        private static readonly object Sync = new object();

        public static string LogFilePath => Path.Combine(AppPaths.DataFolder, "hub.log");

        /// <summary>
        /// A log that cannot be written is skipped, so logging never throws into the caller's
        /// error handling.
        /// </summary>
        public static void LogError(Exception exception, string message, string source)
        {
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss} ERROR [{1}] {2} {3}{4}",
                DateTime.Now,
                source,
                message,
                exception,
                Environment.NewLine);

            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppPaths.DataFolder);
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}

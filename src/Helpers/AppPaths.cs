using System;
using System.IO;

namespace WelneLia.Helpers
{
    public static class AppPaths
    {
        /// <summary>
        /// The per-user folder of the hub, which also holds hub-data.db.
        /// </summary>
        public static string DataFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelneLia",
                "Hub");
    }
}

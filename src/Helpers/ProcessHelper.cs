/*
 * Hands a URL to the operating-system shell so its registered default handler opens it, and
 * ignores null or blank input.
 */
using System.Diagnostics;

namespace WelneLia.Helpers
{
    public static class ProcessHelper
    {
        public static void StartBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WelneLia.Helpers
{
    /// <summary>
    /// Kod tespiti: GitHub ZIP (Portable) vs Microsoft Store (MSIX).
    /// Exe adi veya config dosyasina bagimli degil — guvenilir MSIX tespiti icin package API kullanilir.
    /// </summary>
    public static class DistributionChannel
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, StringBuilder packageFullName);

        /// <summary>
        /// This return value means the process has no package identity, i.e. it runs unpackaged.
        /// </summary>
        private const int ErrorNoPackage = 15700;

        public static bool IsPackaged => PackagedLazy.Value;

        private static bool DetectPackaged()
        {
            try
            {
                uint length = 0;
                // The first call with a null buffer only asks for the needed length.
                if (GetCurrentPackageFullName(ref length, null) == ErrorNoPackage)
                    return false;
                if (length == 0)
                    return false;

                var sb = new StringBuilder((int)length);
                return GetCurrentPackageFullName(ref length, sb) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Detection runs once, on first access to IsPackaged, and the result is reused.
        /// </summary>
        private static readonly Lazy<bool> PackagedLazy = new Lazy<bool>(DetectPackaged);
    }
}

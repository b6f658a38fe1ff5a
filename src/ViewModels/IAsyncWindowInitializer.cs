using System.Threading.Tasks;

namespace WelneLia.ViewModels
{
    /// <summary>Fenster mit Lade-Overlay waehrend der asynchronen Initialisierung.</summary>
    public interface IAsyncWindowInitializer
    {
        /// <summary>
        /// Overlay the window shows while InitializeAsync is running.
        /// </summary>
        LoadingOverlayController LoadingOverlay { get; }

        Task InitializeAsync();
    }
}

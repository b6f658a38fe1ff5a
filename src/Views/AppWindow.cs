using System.Windows;

namespace WelneLia.Views
{
    /// <summary>Base of the windows under Views, which set their root in XAML.</summary>
    public class AppWindow : Window
    {
    }
}

/*
 * Shows a themed message box that offers either a Yes/No pair or a single OK button depending on
 * the mode, tints its icon from the current theme, and reports the choice through Confirmed and
 * DialogResult.
 */
using System.Windows;
using System.Windows.Media;
using WelneLia.Helpers;

namespace WelneLia
{
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog(string title, string message, ThemedDialogMode mode)
        {
            InitializeComponent();
            Title = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            ApplyMode(mode);
            WindowThemeHelper.Attach(this);
        }

        public bool Confirmed { get; private set; }

        private void ApplyMode(ThemedDialogMode mode)
        {
            // Only YesNo shows the Yes and No buttons; every other mode shows just OK.
            bool isConfirm = mode == ThemedDialogMode.YesNo;

            YesButton.Visibility = isConfirm ? Visibility.Visible : Visibility.Collapsed;
            NoButton.Visibility = isConfirm ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Visibility = isConfirm ? Visibility.Collapsed : Visibility.Visible;

            // Information uses AccentBrush and any other mode uses WarningBrush; if the resource
            // is missing or is not a Brush, the icon keeps its XAML strokes.
            Brush iconBrush = mode == ThemedDialogMode.Information
                ? TryFindResource("AccentBrush") as Brush
                : TryFindResource("WarningBrush") as Brush;

            if (iconBrush == null) return;

            IconTriangle.Stroke = iconBrush;
            IconMark.Stroke = iconBrush;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // OK also counts as confirmation, so a caller reading Confirmed gets true from either
            // Yes or OK.
            Confirmed = true;
            DialogResult = true;
        }
    }
}

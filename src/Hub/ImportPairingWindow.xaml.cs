/*
 * Dialog that turns pasted pairing JSON into a CompanionConnection with PairingJsonReader.TryRead.
 */
using System.Windows;
using WelneLia.Companion.Api;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Localization;

namespace WelneLia.Hub
{
    /// <summary>
    /// Reads a pasted pairing JSON; bad input shows the reader's message and keeps the dialog open.
    /// </summary>
    public partial class ImportPairingWindow : Window
    {
        public ImportPairingWindow()
        {
            InitializeComponent();
            WindowThemeHelper.Attach(this);
            LocalizationService.ApplyToWindow(this);
            Loaded += (_, __) => JsonBox.Focus();
        }

        public CompanionConnection ResultConnection { get; private set; }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // On failure the reader's message is shown and DialogResult stays unset, so the text
            // can be corrected.
            if (!PairingJsonReader.TryRead(JsonBox.Text, out CompanionConnection connection, out string errorMessage))
            {
                ErrorText.Text = errorMessage;
                return;
            }

            // ResultConnection is set before DialogResult, because setting DialogResult closes a
            // shown dialog.
            ResultConnection = connection;
            DialogResult = true;
        }
    }
}

/*
 * Asks for one line of text in a themed dialog, pre-filled with an optional default, and returns
 * the text through Value; DialogResult tells OK from Cancel.
 */
using System.Windows;

namespace WelneLia
{
    public partial class InputDialog : Window
    {
        public InputDialog(string title, string prompt, string defaultValue = null)
        {
            InitializeComponent();
            Title = title ?? string.Empty;
            PromptText.Text = prompt ?? string.Empty;
            InputBox.Text = defaultValue ?? string.Empty;

            // Focus and select-all wait for Loaded, so typing at once replaces the default.
            Loaded += (_, __) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };

            WelneLia.Helpers.WindowThemeHelper.Attach(this);
        }

        public string Value => InputBox.Text;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

using System.Globalization;
using System.Windows;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Localization;

namespace WelneLia.Hub
{
    /// <summary>
    /// Asks for name, host, port and token; ResultConnection is set only when OK passes the
    /// checks.
    /// </summary>
    public partial class AddPcWindow : Window
    {
        public AddPcWindow()
        {
            InitializeComponent();
            WindowThemeHelper.Attach(this);
            LocalizationService.ApplyToWindow(this);
            Loaded += (_, __) => HostBox.Focus();
        }

        /// <summary>
        /// Filled from a scan result; the host name becomes the display name when there is one.
        /// </summary>
        public AddPcWindow(string host, int port, string token, string hostName)
            : this()
        {
            NameBox.Text = string.IsNullOrWhiteSpace(hostName) ? host : hostName;
            HostBox.Text = host ?? string.Empty;
            PortBox.Text = port.ToString(CultureInfo.InvariantCulture);
            TokenBox.Text = token ?? string.Empty;
        }

        public CompanionConnection ResultConnection { get; private set; }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            string host = HostBox.Text.Trim();
            if (host.Length == 0)
            {
                ErrorText.Text = Loc.Get("Hub.AddPc.Error.Host");
                HostBox.Focus();
                return;
            }

            if (!int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                || port < 1 || port > 65535)
            {
                ErrorText.Text = Loc.Get("Hub.Pairing.Error.BadPort");
                PortBox.Focus();
                return;
            }

            // A blank name falls back to the host, as the list shows it.
            string name = NameBox.Text.Trim();
            ResultConnection = new CompanionConnection
            {
                DisplayName = name.Length == 0 ? host : name,
                Host = host,
                Port = port,
                Token = TokenBox.Text.Trim(),
            };
            DialogResult = true;
        }
    }
}

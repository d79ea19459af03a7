/*
 * Edits the Home Assistant MQTT broker settings. The constructor fills the fields from the given
 * settings. Save builds a validated copy, asks for confirmation when TLS is off, then exposes the
 * copy through Result and sets DialogResult true. Closing the dialog any other way leaves Result
 * null.
 */
using System.Windows;
using System.Windows.Input;
using dorvefen.hydra_connect.Agent.HomeAssistant;

namespace dorvefen.hydra_connect.Agent;

/// <summary>
/// The dialog that edits the Home Assistant MQTT broker settings.
/// </summary>
public partial class HomeAssistantWindow : Window
{
    /// <summary>
    /// Kept so that the with expression carries over every setting this dialog does not edit.
    /// </summary>
    private readonly HomeAssistantSettings _original;

    internal HomeAssistantSettings? Result { get; private set; }

    internal HomeAssistantWindow(HomeAssistantSettings settings)
    {
        _original = settings;
        InitializeComponent();
        // Leaves 40 pixels of the work area free but never goes below 300. For example, a work
        // area 1040 high gives 1000.
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 40);
        HostBox.Text = settings.Host;
        PortBox.Text = settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TlsBox.IsChecked = settings.UseTls;
        UsernameBox.Text = settings.Username;
        PasswordBox.Password = settings.Password;
        DeviceNameBox.Text = settings.DeviceName;
        PrefixBox.Text = settings.DiscoveryPrefix;
        PrefixBox.IsReadOnly = settings.DiscoveryPrefixLocked;
        Loaded += (_, _) => HostBox.Focus();
        // This clears only the password box; after a save, Result still holds the password that
        // was entered.
        Closed += (_, _) => PasswordBox.Clear();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A non-numeric port takes the same ArgumentException path as validation errors and
            // shows in ErrorText.
            if (!int.TryParse(PortBox.Text, out var port))
            {
                throw new ArgumentException("Invalid broker port.");
            }
            // Saving always sets Enabled. If Validate throws ArgumentException, its message is
            // shown and the dialog stays open.
            var candidate = (_original with
            {
                Host = HostBox.Text,
                Port = port,
                UseTls = TlsBox.IsChecked == true,
                Username = UsernameBox.Text,
                Password = PasswordBox.Password,
                DeviceName = DeviceNameBox.Text,
                DiscoveryPrefix = PrefixBox.Text,
                Enabled = true
            }).Validate();
            // Answering No returns with the dialog still open and Result unchanged.
            if (!candidate.UseTls && MessageBox.Show(this, "TLS is disabled. Broker credentials and sensor values will be sent unencrypted. Continue only on a trusted network?",
                "HYDRA Connect", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            Result = candidate;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (ArgumentException exception)
        {
            ErrorText.Text = exception.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

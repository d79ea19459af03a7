/*
 * Handles the browser consent step of pairing. The constructor checks the start address, and
 * Confirm_Click opens that address in the default browser. Closing the window in any way cancels
 * the caller's CancellationTokenSource, unless CompleteAndClose ran first.
 */
using System.Diagnostics;
using System.Windows;

namespace dorvefen.hydra_connect.Agent;

/// <summary>
/// Owns the browser consent step so the async pairing exchange can always be
/// cancelled from the visible surface instead of an unbounded Discord request.
/// </summary>
public partial class DiscordConnectWindow : Window
{
    private readonly Uri _authorizationUri;
    private readonly CancellationTokenSource _cancellation;
    /// <summary>
    /// Set only by CompleteAndClose; it stops OnClosed from cancelling a pairing that has finished.
    /// </summary>
    private bool _completed;

    public DiscordConnectWindow(Uri authorizationUri, CancellationTokenSource cancellation)
    {
        ArgumentNullException.ThrowIfNull(authorizationUri);
        ArgumentNullException.ThrowIfNull(cancellation);
        var configuredApi = new Uri(Configuration.AgentBuild.DefaultServerUrl);
        var configuredAuthority = configuredApi.GetLeftPart(UriPartial.Authority);
        // The address must use HTTPS, match the fixed API authority ignoring case and have exactly
        // the start path. Anything else throws before any UI is built.
        if (authorizationUri.Scheme != Uri.UriSchemeHttps ||
            !authorizationUri.GetLeftPart(UriPartial.Authority).Equals(configuredAuthority, StringComparison.OrdinalIgnoreCase) ||
            !authorizationUri.AbsolutePath.Equals("/auth/discord/start", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Discord authorization URL is invalid.");
        }

        InitializeComponent();
        _authorizationUri = authorizationUri;
        _cancellation = cancellation;
    }

    public void CompleteAndClose()
    {
        _completed = true;
        // Before the window has loaded, only the flag is set.
        if (IsLoaded) Close();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(_authorizationUri.AbsoluteUri) { UseShellExecute = true });
        // Disabling the button stops a second click from opening another browser tab.
        ConfirmButton.IsEnabled = false;
        StatusText.Text = "WAITING FOR DISCORD AUTHORIZATION …";
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DiscordBlueLight");
    }

    private void Abort_Click(object sender, RoutedEventArgs e)
    {
        _cancellation.Cancel();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // This covers the title bar button, Cancel, Escape and Alt+F4 alike. After Abort_Click it
        // repeats a cancel that was already requested.
        if (!_completed) _cancellation.Cancel();
        base.OnClosed(e);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}

/*
 * Shows a snapshot of agent, sensor, server, viewer and MCP state taken from AgentController, and
 * lets the user open the connection log folder or disconnect all viewers. RefreshAsync runs when
 * the window loads, on Refresh and after a disconnect. While a call is awaited the whole window is
 * disabled, so no second action can start midway. Each action reports its outcome, or its
 * exception message upper-cased, in ActionMessage.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent;

public partial class DiagnosticsWindow : Window
{
    private readonly AgentController _controller;

    public DiagnosticsWindow(AgentController controller)
    {
        InitializeComponent();
        _controller = controller;
        // The first fetch waits for Loaded, so the named text blocks exist and the window is
        // visible while it runs.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // This blocks every button until the finally block re-enables the window, even after a
            // failure.
            IsEnabled = false;
            var diagnostics = await _controller.GetDiagnosticsAsync(CancellationToken.None);
            AgentVersionValue.Text = diagnostics.AgentVersion;
            ServerVersionValue.Text = $"{diagnostics.ServerVersion} · MIN AGENT {diagnostics.MinimumAgentVersion}";
            CompatibilityValue.Text = diagnostics.Compatibility;
            // Only the exact string COMPATIBLE picks the green brush. Any other value, a
            // differently cased one included, shows red.
            CompatibilityValue.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[diagnostics.Compatibility == "COMPATIBLE" ? "HydraGreen" : "HydraRed"];
            ProtocolValue.Text = diagnostics.Protocol;
            // For example, version 1.2 with 8 sensors polled every 500 ms reads LIVE · 1.2 · 8
            // SENSORS · 500 MS.
            HydraValue.Text = diagnostics.HydraAvailable
                ? $"LIVE · {diagnostics.HydraVersion} · {diagnostics.SensorCount} SENSORS · {diagnostics.PollingPeriodMs} MS"
                : "OFFLINE";
            LastSampleValue.Text = diagnostics.LastSampleUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "–";
            HydraExecutableValue.Text = string.IsNullOrWhiteSpace(diagnostics.HydraExecutablePath) ? "NOT DETECTED" : diagnostics.HydraExecutablePath;
            LogRootValue.Text = diagnostics.LogRoot;
            LogCountValue.Text = diagnostics.LogCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ConnectionLogValue.Text = diagnostics.ConnectionLogPath;
            ConnectionLogValue.ToolTip = diagnostics.ConnectionLogPath;
            // Maintenance mode takes precedence over the connection flag. A connected server with
            // no latency value shows a dash in place of the number.
            ServerValue.Text = diagnostics.MaintenanceMode ? "MAINTENANCE" : diagnostics.ServerConnected
                ? $"CONNECTED · {diagnostics.ServerLatencyMs?.ToString() ?? "–"} MS"
                : "OFFLINE";
            ViewerValue.Text = diagnostics.ActiveViewers.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The local setting is checked first, so a disabled MCP reads OFF whatever
            // availability the snapshot reports.
            McpValue.Text = !_controller.Settings.McpEnabled
                ? "OFF"
                : diagnostics.McpAvailable
                    ? "READY · " + Mcp.LocalMcpServer.Endpoint
                    : "OFFLINE";
            DetailValue.Text = string.IsNullOrWhiteSpace(diagnostics.Detail)
                ? $"LAST CONNECTION FAULT · {diagnostics.LastConnectionFault}"
                : $"LAST CONNECTION FAULT · {diagnostics.LastConnectionFault} · {diagnostics.Detail}";
            DetailValue.ToolTip = DetailValue.Text;
            ActionMessage.Text = "UPDATED";
        }
        catch (Exception exception)
        {
            // On failure the value fields keep what the last successful refresh wrote.
            ActionMessage.Text = exception.Message.ToUpperInvariant();
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        // Only file, access and shell-launch errors are caught and shown; any other exception
        // leaves this handler.
        try
        {
            // Creating the folder first lets the shell open it before any log has been written.
            Directory.CreateDirectory(_controller.ConnectionLogDirectory);
            Process.Start(new ProcessStartInfo { FileName = _controller.ConnectionLogDirectory, UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ActionMessage.Text = exception.Message.ToUpperInvariant();
        }
    }

    private async void DisconnectViewers_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Disconnect all viewers from this profile now?",
                AgentBuild.DisplayName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            IsEnabled = false;
            await _controller.DisconnectAllViewersAsync(CancellationToken.None);
            ActionMessage.Text = "ALL VIEWERS DISCONNECTED";
        }
        catch (Exception exception)
        {
            ActionMessage.Text = exception.Message.ToUpperInvariant();
        }
        finally
        {
            IsEnabled = true;
        }

        // This runs whether or not the disconnect succeeded, so the viewer count is fetched again.
        // A successful refresh then replaces the message above with UPDATED.
        await RefreshAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so it is called only while the button is
        // pressed.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}

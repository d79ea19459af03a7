/*
 * The agent's main window and the only caller of the controller's operations. The summary, the
 * update state, the WireView state and the Home Assistant state are redrawn on every Changed, which
 * the controller raises on worker threads, so the handler moves to the Dispatcher. The input
 * fields are filled from the saved settings at start and after each successful operation; the
 * switches that act at once (privacy of a registered profile, start with Windows, bot access, MCP)
 * show the saved value after every operation.
 * While an operation is awaited the window is disabled, and its outcome, or its exception message
 * upper-cased, shows in ActionMessage. Closing the window ends the program.
 */
using System.Diagnostics;
using System.Windows;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Updates;
using dorvefen.hydra_connect.Agent.WireView;
using Microsoft.Win32;

namespace dorvefen.hydra_connect.Agent;

public partial class MainWindow : Window
{
    private readonly AgentController _controller;

    public MainWindow(AgentController controller)
    {
        InitializeComponent();
        _controller = controller;
        // InvokeAsync queues Refresh on the UI thread without making the raising thread wait for
        // the redraw, and Refresh reads every value again from the controller, so a queued call
        // always shows the latest state.
        _controller.Changed += () => Dispatcher.InvokeAsync(Refresh);
        ShowSettings(inputs: true);
        // Draws the labels once at construction, so they show the current state before the
        // controller raises its first Changed.
        Refresh();
    }

    private void Refresh()
    {
        var settings = _controller.Settings;
        var state = _controller.State;
        var mcp = _controller.McpState;
        var summary = MainSummaryPresentation.Create(settings, state, mcp.Available,
            mcp.Error is not null, _controller.ServerVersion ?? "");
        StatusValue.Text = state.Message.ToUpperInvariant();
        ProfileValue.Text = summary.Profile;
        ChangesValue.Text = summary.Changes;
        HydraVersionValue.Text = summary.HydraVersion;
        ServerVersionValue.Text = summary.ServerVersion;
        LastDataValue.Text = summary.LastData;
        McpStatusValue.Text = summary.McpStatus;
        McpAccessValue.Text = summary.McpAccess;
        UpdateValue.Text = _controller.UpdateState.Message;
        InstallButton.IsEnabled = _controller.UpdateState.CanInstall;
        DownloadMeteredButton.IsEnabled = _controller.UpdateState.Phase == AgentUpdatePhase.DownloadPaused;
        // Four cases: not connected and requested gives CONNECTING; not connected otherwise gives
        // NOT CONNECTED; connected with a snapshot gives the port and the total power rounded to
        // whole watts by the "0" format (350.6 becomes 351 W); connected without a snapshot gives
        // CONNECTED.
        WireViewValue.Text = !_controller.WireViewConnected
            ? _controller.WireViewConnectionRequested ? "CONNECTING" : "NOT CONNECTED"
            : _controller.WireViewSnapshot is { } reading
                ? $"CONNECTED · {reading.PortName} · {reading.TotalPower:0} W"
                : "CONNECTED";
        // The null-forgiving operator assumes the controller always has a Home Assistant instance
        // here; if it is null, this line throws NullReferenceException inside the Dispatcher
        // callback.
        var homeAssistant = _controller.HomeAssistant!.State;
        HomeAssistantValue.Text = homeAssistant.Connected
            ? $"{homeAssistant.Status} · {homeAssistant.SensorCount} SENSORS"
            : homeAssistant.Status;
    }

    /// <summary>
    /// With inputs false the server URL and nickname boxes keep what the user typed, so a failed
    /// operation does not wipe the entries; the switches are reset either way to the saved values.
    /// </summary>
    private void ShowSettings(bool inputs)
    {
        var settings = _controller.Settings;
        if (inputs)
        {
            ServerUrlBox.Text = settings.ServerUrl;
            NicknameBox.Text = settings.Nickname;
        }
        // Unregistered, PRIVATE is only an input for Save and Connect Discord.
        if (inputs || settings.IsRegistered) PrivateBox.IsChecked = settings.IsPrivate;
        AutoStartBox.IsChecked = settings.AutoStart;
        BotBox.IsChecked = settings.DiscordBotEnabled;
        McpBox.IsChecked = settings.McpEnabled;
        // An empty saved path is shown as NOT SET rather than as a blank label.
        AppPackValue.Text = settings.HydraAppPackPath.Length == 0 ? "NOT SET" : settings.HydraAppPackPath;
    }

    private Task RunAsync(Func<Task> operation, string done) => RunAsync(operation, () => done);

    /// <summary>
    /// Every button goes through here: disable the window, await the operation, and show either the
    /// done text or the upper-cased exception message. The catch covers any exception, so none
    /// escapes the async void click handlers.
    /// </summary>
    private async Task RunAsync(Func<Task> operation, Func<string> done)
    {
        bool succeeded = false;
        try
        {
            IsEnabled = false;
            await operation();
            succeeded = true;
            // done is evaluated only after the operation finishes, so a callback such as the
            // metered-download one reads the state the operation left behind.
            ActionMessage.Text = done();
        }
        catch (Exception exception)
        {
            ActionMessage.Text = exception.Message.ToUpperInvariant();
        }
        finally
        {
            IsEnabled = true;
            // Inputs are reloaded from the settings only after success; after a failure only the
            // switches and the app pack label are refreshed.
            ShowSettings(succeeded);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.SaveConfigurationAsync(ServerUrlBox.Text, NicknameBox.Text,
            PrivateBox.IsChecked == true, AutoStartBox.IsChecked == true, CancellationToken.None), "SAVED");

    private async void ConnectDiscord_Click(object sender, RoutedEventArgs e)
    {
        // Closing the consent window cancels this source, and with it the pairing.
        using var cancellation = new CancellationTokenSource();
        // Captured by the callback so the finally block can close the window; it stays null if the
        // controller fails before calling the callback.
        DiscordConnectWindow? consent = null;
        await RunAsync(async () =>
        {
            try
            {
                // The callback runs before the pairing polls, so the window is shown, not modal.
                await _controller.RegisterWithDiscordAsync(ServerUrlBox.Text, PrivateBox.IsChecked == true,
                    AutoStartBox.IsChecked == true, uri =>
                    {
                        consent = new DiscordConnectWindow(uri, cancellation) { Owner = this };
                        consent.Show();
                    }, cancellation.Token);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the consent window never
                // outlives the pairing.
                consent?.CompleteAndClose();
            }
        }, "DISCORD CONNECTED");
    }

    private async void Private_Click(object sender, RoutedEventArgs e)
    {
        // For an unregistered profile the click only toggles the box and nothing is sent; Save and
        // Connect Discord read the box later.
        if (_controller.Settings.IsRegistered)
            await RunAsync(() => _controller.SetProfilePrivacyAsync(PrivateBox.IsChecked == true,
                CancellationToken.None), "PRIVACY SAVED");
    }

    private async void AutoStart_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() =>
        {
            _controller.SetAutoStart(AutoStartBox.IsChecked == true);
            return Task.CompletedTask;
        }, "START WITH WINDOWS SAVED");

    private async void RotateToken_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.RotateAccessTokenAsync(CancellationToken.None), "ACCESS TOKEN ROTATED");

    private async void DeleteRegistration_Click(object sender, RoutedEventArgs e)
    {
        // Any answer but Yes returns before RunAsync, so the window stays enabled and
        // ActionMessage is left unchanged.
        if (MessageBox.Show(this, "Delete this profile from the server?", AgentBuild.DisplayName,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        await RunAsync(() => _controller.DeleteRegistrationAsync(CancellationToken.None), "REGISTRATION DELETED");
    }

    private async void Bot_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.SetDiscordBotEnabledAsync(BotBox.IsChecked == true,
            CancellationToken.None), "BOT ACCESS SAVED");

    private async void Mcp_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.SetMcpEnabledAsync(McpBox.IsChecked == true,
            CancellationToken.None), "MCP SAVED");

    private async void ExportRecovery_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = "hydra-connect-recovery" };
        if (dialog.ShowDialog(this) != true) return;
        // ExportRecovery runs when RunAsync invokes the lambda, inside its try, so a failure with
        // the password shows in ActionMessage just as a write failure does.
        await RunAsync(() => File.WriteAllBytesAsync(dialog.FileName,
            _controller.ExportRecovery(RecoveryPasswordBox.Password)), "RECOVERY EXPORTED");
    }

    private async void ImportRecovery_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) != true) return;
        // The file is read in full before ImportRecovery receives the bytes together with the
        // password.
        await RunAsync(async () => _controller.ImportRecovery(
            await File.ReadAllBytesAsync(dialog.FileName), RecoveryPasswordBox.Password), "RECOVERY IMPORTED");
    }

    private async void AppPack_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync(() =>
        {
            _controller.SetHydraAppPackPath(dialog.FolderName);
            return Task.CompletedTask;
        }, "APP PACK FOLDER SAVED");
    }

    private async void HomeAssistant_Click(object sender, RoutedEventArgs e)
    {
        var homeAssistant = _controller.HomeAssistant!;
        var dialog = new HomeAssistantWindow(homeAssistant.Settings) { Owner = this };
        // Only an OK result from the Home Assistant dialog applies its Result; cancelling it
        // leaves the settings untouched.
        if (dialog.ShowDialog() != true) return;
        await RunAsync(() => homeAssistant.ConfigureAsync(dialog.Result!, CancellationToken.None),
            "HOME ASSISTANT SAVED");
    }

    /// <summary>
    /// The device list is rebuilt each time the drop-down opens; a failed search shows its message
    /// without disabling the window.
    /// </summary>
    private void WireViewDevices_DropDownOpened(object? sender, EventArgs e)
    {
        try
        {
            WireViewDevices.ItemsSource = _controller.FindWireViewDevices();
        }
        catch (Exception exception)
        {
            ActionMessage.Text = exception.Message.ToUpperInvariant();
        }
    }

    /// <summary>
    /// With nothing selected, or a selection of another type, the as-cast yields null and the
    /// controller receives a null port name.
    /// </summary>
    private async void ConnectWireView_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.ConnectWireViewAsync(
            (WireViewDevices.SelectedItem as LocatedWireViewDevice)?.PortName), "WIREVIEW CONNECTED");

    private async void DisconnectWireView_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_controller.DisconnectWireViewAsync, "WIREVIEW DISCONNECTED");

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.CheckForUpdatesAsync(false, CancellationToken.None), "UPDATE CHECKED");

    /// <summary>
    /// The completion text is the update state's message, read after the download, instead of a
    /// fixed string.
    /// </summary>
    private async void DownloadMetered_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _controller.DownloadUpdateOnMeteredConnectionAsync(CancellationToken.None),
            () => _controller.UpdateState.Message);

    /// <summary>
    /// Hands over to the updater: it signals the ready event once it holds the update, then waits
    /// for this process to end. Any failure before that undoes the preparation.
    /// </summary>
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var prepared = await _controller.PrepareUpdateInstallationAsync(CancellationToken.None);
            try
            {
                // Created before the updater starts, so its signal cannot come too early.
                using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, prepared.ReadyEventName);
                using var updater = Process.Start(prepared.UpdaterProcess);
                // WaitOne blocks a thread-pool thread, not the UI thread, for at most one minute;
                // a false result becomes a TimeoutException, which the catch below handles like
                // any other failure.
                if (!await Task.Run(() => ready.WaitOne(TimeSpan.FromMinutes(1))))
                    throw new TimeoutException("The updater did not get ready.");
            }
            catch
            {
                // Undoes the prepared installation before rethrowing, so RunAsync still shows the
                // failure message.
                _controller.CancelUpdateInstallationPreparation();
                throw;
            }
            // Shutdown happens only after the updater has signalled, ending this process, which
            // the updater is waiting for.
            Application.Current.Shutdown();
        }, "INSTALLING UPDATE");

    private void Diagnostics_Click(object sender, RoutedEventArgs e) =>
        new DiagnosticsWindow(_controller) { Owner = this }.ShowDialog();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // WPF's DragMove throws InvalidOperationException unless the left button is down, so it is
        // called only while the button is pressed.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}

/*
 * Starts the agent. The first instance holds the single-instance mutex, registers the link scheme,
 * builds AgentController, creates the main window and starts the controller; the window is shown
 * unless the scheduled task started the program with --tray. A later start signals the activation
 * event, hands its command line (a Discord completion link) to the first instance over the
 * activation pipe and exits; the first instance passes each line to the Discord handoff and shows
 * its main window on each signal. A client started by the updater with --update-health sends its
 * health report once the controller is ready. On exit the controller is disposed and the mutex
 * released.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.Update;

namespace dorvefen.hydra_connect.Agent;

public partial class App : Application
{
    private readonly CancellationTokenSource _lifetime = new();
    private Mutex? _instance;
    private RegisteredWaitHandle? _activationWait;
    private AgentController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var instance = new Mutex(true, AgentBuild.InstanceMutexName, out bool first);
        var activation = new EventWaitHandle(false, EventResetMode.AutoReset, AgentBuild.ActivationEventName);
        if (!first)
        {
            // The pairing waits inside the first process, so the link goes there.
            HandOver(e.Args);
            activation.Set();
            instance.Dispose();
            Shutdown();
            return;
        }
        _instance = instance;
        try
        {
            DevProtocolRegistration.Register();
            _controller = new AgentController();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, AgentBuild.DisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }
        MainWindow = new MainWindow(_controller);
        _controller.Start();
        if (!e.Args.Contains("--tray")) ShowMainWindow();
        _activationWait = ThreadPool.RegisterWaitForSingleObject(activation,
            (_, _) => Dispatcher.InvokeAsync(ShowMainWindow), null, Timeout.Infinite, false);
        _ = ReceiveActivationsAsync(_lifetime.Token);
        int healthIndex = Array.IndexOf(e.Args, "--update-health");
        if (healthIndex >= 0 && healthIndex + 2 < e.Args.Length)
            _ = SendUpdateHealthAsync(_controller, e.Args[healthIndex + 1], e.Args[healthIndex + 2]);
    }

    private void ShowMainWindow()
    {
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    /// <summary>
    /// Writes each argument as one line. A first instance that does not answer within five seconds
    /// loses the link; the pairing then runs out as it would without one.
    /// </summary>
    private static void HandOver(string[] args)
    {
        if (args.Length == 0) return;
        try
        {
            using var pipe = new NamedPipeClientStream(".", AgentBuild.ActivationPipeName,
                PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            foreach (var arg in args) writer.WriteLine(arg);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
        }
    }

    /// <summary>
    /// Serves one later start at a time until exit; a line that is not a completion link is dropped.
    /// </summary>
    private static async Task ReceiveActivationsAsync(CancellationToken token)
    {
        while (true)
        {
            await using var pipe = new NamedPipeServerStream(AgentBuild.ActivationPipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.WaitForConnectionAsync(token);
            try
            {
                using var reader = new StreamReader(pipe);
                while (await reader.ReadLineAsync(token) is { } line)
                {
                    DiscordPairingHandoffBroker.TryDeliver(line);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Tells the updater that the new client runs: it waits until the controller's workers are
    /// ready, then sends one UpdateHealthMessage on the pipe the updater named.
    /// </summary>
    private static async Task SendUpdateHealthAsync(AgentController controller, string pipeName, string token)
    {
        while (!controller.IsReadyForUpdateHealth) await Task.Delay(500);
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(30_000);
        await JsonSerializer.SerializeAsync(pipe, new UpdateHealthMessage(1, ProductVersion.Current,
            Environment.ProcessPath!, token), UpdateJson.Strict);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lifetime.Cancel();
        _activationWait?.Unregister(null);
        // Disposed off the UI thread: its awaits would otherwise wait for this blocked dispatcher.
        if (_controller is not null) Task.Run(() => _controller.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        _instance?.ReleaseMutex();
        _instance?.Dispose();
        base.OnExit(e);
    }
}

/*
 * Runs the benchmark from the app pack: the state reports the installation check's code until a
 * verified executable is found, a start launches that executable with the fixed argument of the
 * requested test, and a stop ends only the process this controller started. The process output is
 * read to its end and its score taken by Cb23ScoreParser. State, a bounded log of fixed lines and
 * a change counter are kept under _sync; update preparation and y-cruncher runs suspend new starts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal interface ICb23Controller : IAsyncDisposable
{
    Cb23StateMessage GetState(string? appPackPath);
    Cb23CommandResultMessage Execute(Cb23CommandMessage command, string? appPackPath);
    bool TrySuspendStartsForUpdate();
    void ResumeStartsAfterUpdateFailure();
}

/// <summary>
/// ExecutablePath is set only when Available is true.
/// </summary>
internal sealed record Cb23InstallationResult(bool Available, string? ExecutablePath, string Code)
{
    public static Cb23InstallationResult Unavailable(string code) => new(false, null, code);
}

internal sealed class Cb23Controller : ICb23Controller
{
    private readonly Cb23Installation _installation = new();
    private readonly object _sync = new();
    /// <summary>
    /// Capped at 200 entries and cleared at each start.
    /// </summary>
    private readonly Queue<string> _lines = new();
    private string _state = Cb23States.Idle;
    private string? _runId, _testKind, _code;
    private DateTimeOffset? _startedUtc, _completedUtc;
    private double? _score, _singleCoreScore, _multiCoreScore;
    private long _sequence;
    private Process? _process;
    private Task? _worker;
    private bool _disposed, _suspended, _stopRequested;

    private static bool Active(string state) =>
        state is Cb23States.Starting or Cb23States.Running or Cb23States.Stopping;

    /// <summary>
    /// An active run is reported as it is; otherwise an unusable installation shows as unavailable
    /// with its code, and a usable one shows the last run's outcome, or idle and "ready".
    /// </summary>
    public Cb23StateMessage GetState(string? appPackPath)
    {
        var installation = _installation.Resolve(appPackPath);
        lock (_sync)
        {
            var usable = installation.Available || Active(_state);
            return Cb23StateMessage.Create(usable, usable ? _state : Cb23States.Unavailable, _runId, _testKind,
                _startedUtc, _completedUtc, _score, usable ? _code ?? installation.Code : installation.Code,
                _sequence, _lines.ToArray()) with { SingleCoreScore = _singleCoreScore, MultiCoreScore = _multiCoreScore };
        }
    }

    public Cb23CommandResultMessage Execute(Cb23CommandMessage command, string? appPackPath)
    {
        if (!AgentBuild.Cb23ControlEnabled || !Cb23Actions.IsSupported(command.Action))
            return Cb23CommandResultMessage.Create(command.CommandId, false, "invalid_command");
        // A start checks the executable again, so a replaced file is never launched on an old result.
        var installation = command.Action == Cb23Actions.Stop ? null : _installation.Resolve(appPackPath, true);
        lock (_sync)
        {
            if (_disposed) return Cb23CommandResultMessage.Create(command.CommandId, false, "client_stopping");
            if (command.Action == Cb23Actions.Stop)
            {
                if (!Active(_state)) return Cb23CommandResultMessage.Create(command.CommandId, false, "not_running");
                RequestStopLocked();
                return Cb23CommandResultMessage.Create(command.CommandId, true, "accepted");
            }
            if (_suspended) return Cb23CommandResultMessage.Create(command.CommandId, false, "update_pending");
            if (Active(_state) || _worker is { IsCompleted: false })
                return Cb23CommandResultMessage.Create(command.CommandId, false, "busy");
            if (!installation!.Available) return Cb23CommandResultMessage.Create(command.CommandId, false, installation.Code);
            var testKind = command.Action == Cb23Actions.StartSingleCore ? "single_core" : "multi_core";
            _lines.Clear();
            _state = Cb23States.Starting;
            _code = "starting";
            _runId = command.CommandId;
            _testKind = testKind;
            _startedUtc = DateTimeOffset.UtcNow;
            _completedUtc = null;
            _score = _singleCoreScore = _multiCoreScore = null;
            _stopRequested = false;
            AddLineLocked("CB23 START REQUESTED");
            var executable = installation.ExecutablePath!;
            _worker = Task.Factory.StartNew(() => Run(executable, testKind), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return Cb23CommandResultMessage.Create(command.CommandId, true, "accepted");
        }
    }

    /// <summary>
    /// Reads the whole output on the worker thread; the score comes from the output as a whole once
    /// the process has exited, and a stop or a failed launch ends as failed.
    /// </summary>
    private void Run(string executable, string testKind)
    {
        string code;
        double? score = null;
        try
        {
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            };
            start.ArgumentList.Add(testKind == "single_core" ? "g_CinebenchCpu1Test=true" : "g_CinebenchCpuXTest=true");
            using var process = new Process { StartInfo = start };
            lock (_sync)
            {
                if (_stopRequested) throw new OperationCanceledException();
                process.Start();
                _process = process;
                _state = Cb23States.Running;
                _code = "running";
                AddLineLocked("CB23 RUNNING");
            }
            var output = new StringBuilder();
            while (process.StandardOutput.ReadLine() is { } line)
            {
                output.AppendLine(line);
                // Only the score the line carries is logged, never the line itself.
                if (Cb23ScoreParser.Parse(line, testKind) is { } partial)
                    lock (_sync) AddLineLocked($"CB23 SCORE: {partial.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
            process.WaitForExit();
            // Cleared before the process object is disposed, so a late stop finds nothing to kill.
            lock (_sync) _process = null;
            score = Cb23ScoreParser.Parse(output.ToString(), testKind);
            code = _stopRequested ? "stopped" : process.ExitCode != 0 ? "process_failed" : score is null ? "score_not_found" : "completed";
        }
        catch (OperationCanceledException) { code = "stopped"; }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException) { code = "launch_failed"; }
        lock (_sync)
        {
            _process = null;
            _state = code == "completed" ? Cb23States.Completed : Cb23States.Failed;
            _code = code;
            _completedUtc = DateTimeOffset.UtcNow;
            _score = score;
            if (code == "completed")
            {
                if (testKind == "single_core") _singleCoreScore = score; else _multiCoreScore = score;
            }
            AddLineLocked("CB23 " + code.ToUpperInvariant());
        }
    }

    /// <summary>
    /// Caller must hold _sync. Kills only the process this controller started, with its children.
    /// </summary>
    private void RequestStopLocked()
    {
        _stopRequested = true;
        _state = Cb23States.Stopping;
        _code = "stopping";
        _sequence++;
        try { _process?.Kill(true); }
        catch (Win32Exception) { _code = "stop_failed"; }
    }

    public bool TrySuspendStartsForUpdate()
    {
        lock (_sync) return !(_disposed || _suspended || Active(_state)) && (_suspended = true);
    }

    public void ResumeStartsAfterUpdateFailure()
    {
        lock (_sync) _suspended = false;
    }

    /// <summary>
    /// Caller must hold _sync.
    /// </summary>
    private void AddLineLocked(string line)
    {
        _lines.Enqueue(line);
        while (_lines.Count > 200) _lines.Dequeue();
        _sequence++;
    }

    public async ValueTask DisposeAsync()
    {
        Task? worker;
        lock (_sync)
        {
            _disposed = true;
            if (Active(_state)) RequestStopLocked();
            worker = _worker;
        }
        if (worker is not null) await worker.ConfigureAwait(false);
    }
}

/*
 * Stands in for the HYDRA application: its telemetry map and its control pipe.
 * The map has the layout HydraSharedMemoryReader reads: int64 write counter (odd while a frame is
 * written), int64 publication UTC ticks, int32 payload length, then the UTF-8 JSON payload from
 * offset 20. Frames carry what this machine shows: per-core and total CPU load (/proc/stat), memory,
 * CPU temperature (/sys) where present, uptime and the time. The control pipe takes one JSON request
 * line {method, parameters} per connection and answers one line {ok, result, code, error} for
 * cpu.co.get, cpu.curveShaper.get, set_polling_period and get_status, keeping the polling period it
 * was set to; curve values start at zero, as on a stock processor, and tests may change them.
 */
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace dorvefen.hydra_connect.Stubs;

public sealed record StandInSensor(string Id, string Group, string Name, string Unit, double? Value, int Decimals = 1);

public sealed class HydraStandIn : IDisposable
{
    public const string MapName = @"Local\HYDRA_TELEMETRY_JSON_V1";
    public const string ControlPipeName = "HYDRA_CONTROL_JSON_V1";
    public const string AppVersion = "2.3.2.5";
    private const int Capacity = 1 << 20;
    private const int HeaderBytes = 20;
    private readonly object _sync = new();
    private readonly MemoryMappedViewAccessor _view;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, (long Busy, long Total)> _lastCpu = new();
    private readonly string? _mapPath;
    private bool _deleteOnDispose;

    /// <summary>
    /// Without mapPath the named map is created (Windows only); with it, the file backs the map.
    /// </summary>
    public HydraStandIn(string? mapPath = null, string pipeName = ControlPipeName)
    {
        Map = mapPath is null
            ? MemoryMappedFile.CreateOrOpen(MapName, Capacity)
            : MemoryMappedFile.CreateFromFile(mapPath, FileMode.OpenOrCreate, null, Capacity);
        _view = Map.CreateViewAccessor();
        PipeName = pipeName;
        _mapPath = mapPath;
    }

    /// <summary>
    /// A stand-in on a fresh temporary map file and its own pipe name, for tests; the file is
    /// deleted on Dispose.
    /// </summary>
    public static HydraStandIn CreateTemporary()
    {
        var id = Guid.NewGuid().ToString("N");
        return new HydraStandIn(Path.Combine(Path.GetTempPath(), $"hydra-map-{id}"), $"HYDRA_CONTROL_{id}")
            { _deleteOnDispose = true };
    }

    public MemoryMappedFile Map { get; }
    public string PipeName { get; }
    public int PollingPeriodMs { get; private set; } = 1000;
    public int[] CurveOptimizer { get; } = new int[Environment.ProcessorCount];
    public int[][] CurveShaper { get; } = Enumerable.Range(0, 5).Select(_ => new int[3]).ToArray();

    /// <summary>Writes a frame of this machine's readings; returns the new write counter.</summary>
    public long WriteFrame() => WriteFrame(MachineSensors());

    public long WriteFrame(IEnumerable<StandInSensor> sensors)
    {
        var list = sensors.ToArray();
        return WriteFrame(JsonSerializer.Serialize(new
        {
            schema = "HYDRA",
            appVersion = AppVersion,
            cpuName = CpuName(),
            gpuName = "",
            pollingPeriodMs = PollingPeriodMs,
            timestampUtc = DateTimeOffset.UtcNow,
            source = "shared_memory",
            allGpus = false,
            sensorCount = list.Length,
            gpus = Array.Empty<object>(),
            sensors = list.Select(sensor => new
            {
                id = sensor.Id, group = sensor.Group, name = sensor.Name, unit = sensor.Unit,
                decimals = sensor.Decimals, value = sensor.Value, valid = sensor.Value is not null,
                stale = false, ageMs = 0
            })
        }));
    }

    /// <summary>Writes any payload text as one frame; returns the new write counter.</summary>
    public long WriteFrame(string json, DateTimeOffset? publishedUtc = null)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        if (payload.Length > Capacity - HeaderBytes) throw new ArgumentException("Frame is larger than the map.");
        lock (_sync)
        {
            var counter = _view.ReadInt64(0);
            _view.Write(0, counter + 1);
            Thread.MemoryBarrier();
            _view.Write(8, (publishedUtc ?? DateTimeOffset.UtcNow).UtcTicks);
            _view.Write(16, payload.Length);
            _view.WriteArray(HeaderBytes, payload, 0, payload.Length);
            Thread.MemoryBarrier();
            _view.Write(0, counter + 2);
            return counter + 2;
        }
    }

    public IReadOnlyList<StandInSensor> MachineSensors()
    {
        var load = CpuLoad();
        var sensors = new List<StandInSensor> { new("cpu.usage", "CPU", "CPU Usage", "%", load.GetValueOrDefault("cpu")) };
        for (var core = 0; core < Environment.ProcessorCount; core++)
            sensors.Add(new($"cpu.core{core:00}.usage", $"CPU Core {core:00}", "Core Usage", "%", load.GetValueOrDefault($"cpu{core}")));
        if (File.Exists("/sys/class/thermal/thermal_zone0/temp") &&
            double.TryParse(File.ReadAllText("/sys/class/thermal/thermal_zone0/temp"), out var milli))
            sensors.Add(new("cpu.temp", "CPU", "CPU Temperature", "C", milli / 1000));
        var memory = MemoryInfo();
        sensors.Add(new("system.memory.total_gib", "Memory", "Physical memory", "GiB",
            (memory.GetValueOrDefault("MemTotal") ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0) / 1048576, 2));
        sensors.Add(new("system.memory.available_gib", "Memory", "Available memory", "GiB",
            memory.GetValueOrDefault("MemAvailable") / 1048576, 2));
        sensors.Add(new("system.uptime", "System", "Uptime", "s", Environment.TickCount64 / 1000.0, 0));
        return sensors;
    }

    /// <summary>Serves the control pipe and writes a frame every polling period until cancelled.</summary>
    public async Task RunAsync(CancellationToken token)
    {
        StartControl();
        try
        {
            while (true)
            {
                WriteFrame();
                await Task.Delay(PollingPeriodMs, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void StartControl() => _ = ServeControlAsync(_stop.Token);

    private async Task ServeControlAsync(CancellationToken token)
    {
        // The next instance listens before the connected one is handed on: when the last instance
        // of a pipe name closes, the connections still queued for it are reset.
        var pipe = CreateControlPipe();
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(token);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            var next = CreateControlPipe();
            _ = AnswerAsync(pipe, token);
            pipe = next;
        }
    }

    private NamedPipeServerStream CreateControlPipe() => new(PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                if (await reader.ReadLineAsync(token) is not { } line) return;
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(Answer(line) + "\n"), token);
                await pipe.FlushAsync(token);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException)
            {
            }
        }
    }

    private string Answer(string line)
    {
        lock (_sync)
        {
            object envelope;
            try
            {
                using var request = JsonDocument.Parse(line);
                var parameters = request.RootElement.GetProperty("parameters");
                envelope = request.RootElement.GetProperty("method").GetString() switch
                {
                    "cpu.co.get" => Ok(new { cores = CurveOptimizer.Select((value, core) => new { coreId = core, valid = true, value }) }),
                    "cpu.curveShaper.get" => Ok(new { values = CurveShaper }),
                    "set_polling_period" => SetPollingPeriod(parameters),
                    "get_status" => Ok(new { appVersion = AppVersion, pollingPeriodMs = PollingPeriodMs }),
                    var method => Fail("unsupported_method", $"HYDRA does not know the method {method}.")
                };
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                envelope = Fail("invalid_request", exception.Message);
            }
            return JsonSerializer.Serialize(envelope);
        }
    }

    private object SetPollingPeriod(JsonElement parameters)
    {
        if (!parameters.TryGetProperty("pollingPeriodMs", out var period) || !period.TryGetInt32(out var value) ||
            value is < 100 or > 9999)
            return Fail("invalid_parameters", "pollingPeriodMs must be an integer from 100 to 9999.");
        var persist = parameters.TryGetProperty("persist", out var flag) && flag.ValueKind == JsonValueKind.True;
        PollingPeriodMs = value;
        return Ok(new { pollingPeriodMs = value, persist });
    }

    private static object Ok(object result) => new { ok = true, result };

    private static object Fail(string code, string error) => new { ok = false, code, error };

    /// <summary>Load in percent since the previous frame (since boot for the first), per /proc/stat line.</summary>
    private Dictionary<string, double?> CpuLoad()
    {
        var load = new Dictionary<string, double?>();
        if (!File.Exists("/proc/stat")) return load;
        foreach (var line in File.ReadLines("/proc/stat").Where(line => line.StartsWith("cpu", StringComparison.Ordinal)))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = parts.Skip(1).Select(long.Parse).ToArray();
            var total = values.Sum();
            var busy = total - values[3] - (values.Length > 4 ? values[4] : 0);
            _lastCpu.TryGetValue(parts[0], out var last);
            _lastCpu[parts[0]] = (busy, total);
            load[parts[0]] = total > last.Total ? 100.0 * (busy - last.Busy) / (total - last.Total) : null;
        }
        return load;
    }

    /// <summary>/proc/meminfo values in KiB by name; empty where there is no such file.</summary>
    private static Dictionary<string, double?> MemoryInfo() =>
        File.Exists("/proc/meminfo")
            ? File.ReadLines("/proc/meminfo").Select(line => line.Split(':'))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => (double?)double.Parse(parts[1].Replace("kB", "").Trim()))
            : [];

    private static string CpuName() =>
        Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ??
        (File.Exists("/proc/cpuinfo")
            ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(line => line.StartsWith("model name", StringComparison.Ordinal))?.Split(':')[1].Trim()
            : null) ??
        RuntimeInformation.ProcessArchitecture.ToString();

    public void Dispose()
    {
        _stop.Cancel();
        _view.Dispose();
        Map.Dispose();
        if (_deleteOnDispose) File.Delete(_mapPath!);
    }
}

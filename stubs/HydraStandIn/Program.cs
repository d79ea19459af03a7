/*
 * Runs the HYDRA stand-in until Ctrl+C: HydraStandIn [--map <file>] [--pipe <name>]. Without --map
 * it creates HYDRA's named map, which exists only on Windows; elsewhere --map names the file that
 * backs the map.
 */
using dorvefen.hydra_connect.Stubs;

string? Option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

var map = Option("--map");
if (map is null && !OperatingSystem.IsWindows())
{
    Console.Error.WriteLine("Named maps exist only on Windows: pass --map <file>.");
    return 2;
}
using var hydra = new HydraStandIn(map, Option("--pipe") ?? HydraStandIn.ControlPipeName);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"HYDRA stand-in: map {map ?? HydraStandIn.MapName}, control pipe {hydra.PipeName}");
await hydra.RunAsync(stop.Token);
return 0;

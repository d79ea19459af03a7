/*
 * Starts the web server stand-in (StandInServer) from the command line: the first argument with
 * "://" is the URL to serve (default http://127.0.0.1:5080); the others go to ASP.NET Core's
 * configuration, e.g. --Kestrel:Certificates:Default:Path=... for https. Lines typed on standard
 * input drive what the real server's operators and viewers would do:
 *   maintenance on|off (on also closes the live publishing sessions) · viewers SHORTID N
 *   watch SHORTID [PATH...] · export SHORTID [zip] · list
 *   release VERSION FOLDER (publishes the files under FOLDER as a signed client update on the
 *   production channel, the one the agent asks for)
 */
using dorvefen.hydra_connect.ServerStandIn;

await using var server = new StandInServer();
await server.StartAsync(args.FirstOrDefault(arg => arg.Contains("://")) ?? "http://127.0.0.1:5080", args);
Console.WriteLine($"Server stand-in on {server.Url}");
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words)
            {
                case ["maintenance", var mode]: await server.State.SetMaintenanceAsync(mode == "on"); break;
                case ["viewers", var id, var count]: server.State.SetViewers(id, int.Parse(count)); break;
                case ["watch", var id, .. var paths]: await LiveSession(id).SendLogWatchAsync(paths); break;
                case ["export", var id, .. var zip]: await LiveSession(id).RequestLogExportAsync(requireZip: zip is ["zip"]); break;
                case ["release", var version, var folder]:
                    server.Updates.Publish(server.Url + "/", version, Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                        .ToDictionary(file => Path.GetRelativePath(folder, file).Replace('\\', '/'), File.ReadAllBytes), "production");
                    Console.WriteLine($"release {version} {server.Updates.PackageName} key {StandInUpdates.KeyId} {server.Updates.PublicKey}");
                    break;
                case ["list"]:
                    foreach (var registration in server.State.Registrations)
                        Console.WriteLine($"{registration.ShortId} {registration.Nickname} viewers={registration.ActiveViewers} " +
                            $"online={server.State.Session(registration.ShortId) is not null} received={server.State.Session(registration.ShortId)?.Received.Count}");
                    foreach (var upload in server.State.Uploads)
                        Console.WriteLine($"upload {upload.ShortId} {upload.FileName ?? upload.Error} {upload.Format} {upload.Body.Length} bytes");
                    break;
                default: Console.WriteLine("maintenance on|off · viewers SHORTID N · watch SHORTID [PATH...] · export SHORTID [zip] · list · release VERSION FOLDER"); break;
            }
        }
        catch (Exception exception) { Console.WriteLine(exception.Message); }
    }
});
await server.WaitForShutdownAsync();

PublishSession LiveSession(string shortId) =>
    server.State.Session(shortId) ?? throw new InvalidOperationException($"{shortId} has no live session.");

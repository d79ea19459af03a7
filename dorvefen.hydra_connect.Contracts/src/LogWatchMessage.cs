/*
 * Asks for a set of log paths to be watched; Create stamps the fixed type and protocol tags onto
 * the given path list.
 */
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Contracts;

public sealed record LogWatchMessage(
    string Type,
    string Protocol,
    IReadOnlyList<string> Paths
) {
    public static LogWatchMessage Create(IReadOnlyList<string> paths)
    {
        return new LogWatchMessage(
            Type: "log_watch",
            Protocol: Contracts.Protocol.Version,
            Paths: paths
        );
    }
}

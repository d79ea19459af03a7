/*
 * One allowlisted HYDRA control method; callers that omit the timeout get thirty seconds.
 */
using System.Text.Json;

namespace dorvefen.hydra_connect.Agent.Hydra;

internal sealed record HydraControlMethodDefinition(
    string Method,
    string Domain,
    bool IsWrite,
    string Description,
    JsonElement ParametersSchema,
    JsonElement ExampleParameters,
    int TimeoutMilliseconds = 30_000);

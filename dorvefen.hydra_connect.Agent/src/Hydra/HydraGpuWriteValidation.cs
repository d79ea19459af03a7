/*
 * Decides which HYDRA control writes need a fresh range check before they are sent: documented
 * NVIDIA numeric limits are read again through getRanges, while CPU, Radeon and compound values
 * are left to HYDRA's own validation.
 */
using System.Text.Json;

namespace dorvefen.hydra_connect.Agent.Hydra;

internal static class HydraGpuWriteValidation
{
    public static bool NeedsRanges(HydraControlMethodDefinition definition, JsonElement parameters) =>
        definition is { IsWrite: true, Domain: "nvidia" } && parameters.ValueKind == JsonValueKind.Object &&
        parameters.EnumerateObject().Any(parameter => parameter.Value.ValueKind == JsonValueKind.Number);
}

/*
 * Sends allowlisted HYDRA control calls, one at a time, through the control transport. GPU methods
 * never expose HYDRA's physical GPU keys: every gpuId in a GPU response is replaced by a short
 * MCP-local alias such as nvidia-1, kept for the life of this process, and every alias in a request
 * is turned back into its key before sending. NVIDIA writes with numeric values are first checked
 * against a fresh getRanges read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dorvefen.hydra_connect.Agent.Hydra;

internal sealed class HydraControlGateway(IHydraControlTransport transport)
{
    private readonly SemaphoreSlim _call = new(1, 1);
    private readonly Dictionary<string, string> _physicalByAlias = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _aliasByPhysical = new(StringComparer.Ordinal);

    /// <summary>
    /// The authorization check runs again right before dispatch, after the range preflight.
    /// </summary>
    public JsonElement Invoke(HydraControlMethodDefinition definition, JsonElement parameters, Action? requireAuthorization) =>
        Exclusive(() =>
        {
            if (HydraGpuWriteValidation.NeedsRanges(definition, parameters)) CheckRanges(definition, parameters);
            requireAuthorization?.Invoke();
            return Send(definition, parameters);
        });

    /// <summary>
    /// Reads live ranges without writing; the result names how the write was validated.
    /// </summary>
    public JsonElement ValidateWrite(HydraControlMethodDefinition definition, JsonElement parameters) =>
        Exclusive(() =>
        {
            var needsRanges = HydraGpuWriteValidation.NeedsRanges(definition, parameters);
            if (needsRanges) CheckRanges(definition, parameters);
            return JsonSerializer.SerializeToElement(new
            {
                hardwareValidation = needsRanges ? "live_ranges_checked" : "native_validation_only"
            });
        });

    private JsonElement Exclusive(Func<JsonElement> call)
    {
        if (!_call.Wait(0)) throw new HydraControlBusyException();
        try { return call(); }
        finally { _call.Release(); }
    }

    private JsonElement Send(HydraControlMethodDefinition definition, JsonElement parameters)
    {
        if (definition.Domain is not ("nvidia" or "radeon"))
            return transport.Invoke(definition.Method, parameters, definition.TimeoutMilliseconds);
        var response = transport.Invoke(definition.Method, MapGpuIds(parameters, definition.Domain, toPhysical: true),
            definition.TimeoutMilliseconds);
        return MapGpuIds(response, definition.Domain, toPhysical: false);
    }

    /// <summary>
    /// Each numeric parameter must lie within the min and max that getRanges reports for it under
    /// the same name; a missing range refuses the write as well.
    /// </summary>
    private void CheckRanges(HydraControlMethodDefinition definition, JsonElement parameters)
    {
        var rangesDefinition = HydraControlApi.Get(definition.Domain + ".getRanges", definition.Domain, false);
        var gpuId = parameters.TryGetProperty("gpuId", out var gpu) ? gpu.GetString() : null;
        var ranges = Send(rangesDefinition, JsonSerializer.SerializeToElement(new { gpuId }));
        if (!ranges.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
            !ranges.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
            throw new HydraControlPreflightException("live_range_unavailable", "HYDRA did not report live ranges.");
        foreach (var parameter in parameters.EnumerateObject().Where(item => item.Value.ValueKind == JsonValueKind.Number))
        {
            if (!result.TryGetProperty(parameter.Name, out var range) || range.ValueKind != JsonValueKind.Object ||
                !range.TryGetProperty("min", out var min) || min.ValueKind != JsonValueKind.Number ||
                !range.TryGetProperty("max", out var max) || max.ValueKind != JsonValueKind.Number)
                throw new HydraControlPreflightException("live_range_unavailable", $"HYDRA reported no live range for {parameter.Name}.");
            var value = parameter.Value.GetDouble();
            if (value < min.GetDouble() || value > max.GetDouble())
                throw new HydraControlPreflightException("out_of_live_range",
                    $"{parameter.Name} is outside the live range {min.GetDouble()}..{max.GetDouble()}.");
        }
    }

    private JsonElement MapGpuIds(JsonElement value, string domain, bool toPhysical)
    {
        var node = JsonSerializer.SerializeToNode(value);
        Visit(node);
        return JsonSerializer.SerializeToElement(node);

        void Visit(JsonNode? current)
        {
            if (current is JsonArray array)
                foreach (var item in array) Visit(item);
            else if (current is JsonObject entry)
                foreach (var (name, child) in entry.ToArray())
                    if (name == "gpuId" && child is JsonValue id && id.TryGetValue<string>(out var text))
                        entry[name] = toPhysical ? Physical(text) : Alias(domain, text);
                    else Visit(child);
        }
    }

    private string Physical(string alias)
    {
        lock (_physicalByAlias)
            return _physicalByAlias.TryGetValue(alias, out var physical)
                ? physical
                : throw new ArgumentException("gpuId is not a current MCP-local alias; call getAdapters first.");
    }

    private string Alias(string domain, string physical)
    {
        lock (_physicalByAlias)
        {
            if (_aliasByPhysical.TryGetValue(physical, out var alias)) return alias;
            alias = domain + "-" + (_aliasByPhysical.Count(item => item.Value.StartsWith(domain + "-", StringComparison.Ordinal)) + 1);
            _aliasByPhysical[physical] = alias;
            _physicalByAlias[alias] = physical;
            return alias;
        }
    }
}

/*
 * The allowlist of HYDRA control methods that MCP may call, with the parameter schema of each.
 * It holds the methods the agent itself calls (the curve-optimizer and curve-shaper reads, the
 * status read that reports the monitoring interval, and the monitoring interval write) and the
 * capability, range and adapter reads the control workflow asks for. Get looks a method up for one
 * domain and access, Validate checks parameters against the method's schema, and ToolInputSchema
 * describes the arguments of the domain tools.
 */
using System.Text.Json;

namespace dorvefen.hydra_connect.Agent.Hydra;

internal static class HydraControlApi
{
    private static readonly JsonElement NoParameters = Json(new { type = "object", properties = new { }, additionalProperties = false });
    private static readonly JsonElement GpuParameters = Json(new
    {
        type = "object",
        properties = new { gpuId = new { type = "string", maxLength = 32, description = "MCP-local alias from getAdapters." } },
        required = new[] { "gpuId" },
        additionalProperties = false
    });

    public static IReadOnlyList<HydraControlMethodDefinition> Methods { get; } =
    [
        Read("cpu.getCapabilities", "cpu", "Reads which CPU controls this system supports."),
        Read("cpu.getRanges", "cpu", "Reads the live value ranges of the CPU controls."),
        Read("cpu.co.get", "cpu", "Reads the per-core Curve Optimizer offsets."),
        Read("cpu.curveShaper.get", "cpu", "Reads the Curve Shaper values: five presets of three temperature points."),
        Read("nvidia.getAdapters", "nvidia", "Lists the NVIDIA adapters with their MCP-local gpuId aliases."),
        Read("nvidia.getCapabilities", "nvidia", "Reads which controls one NVIDIA adapter supports.", GpuParameters),
        Read("nvidia.getRanges", "nvidia", "Reads the live value ranges of one NVIDIA adapter.", GpuParameters),
        Read("radeon.getAdapters", "radeon", "Lists the Radeon adapters with their MCP-local gpuId aliases."),
        Read("radeon.getCapabilities", "radeon", "Reads which controls one Radeon adapter supports.", GpuParameters),
        Read("radeon.getRanges", "radeon", "Reads the live value ranges of one Radeon adapter.", GpuParameters),
        Read("get_status", "monitoring", "Reads HYDRA's version and its global monitoring interval (pollingPeriodMs)."),
        new("set_polling_period", "monitoring", true,
            "Sets HYDRA's global monitoring interval; persist false avoids an immediate INI save.",
            Json(new
            {
                type = "object",
                properties = new
                {
                    pollingPeriodMs = new { type = "integer", minimum = 100, maximum = 9999 },
                    persist = new { type = "boolean", @default = false }
                },
                required = new[] { "pollingPeriodMs" },
                additionalProperties = false
            }),
            Json(new { pollingPeriodMs = 500, persist = false }))
    ];

    /// <summary>
    /// The method must exist with exactly this domain and access, so a read tool cannot reach a
    /// SET and one domain's tool cannot reach another's method.
    /// </summary>
    public static HydraControlMethodDefinition Get(string method, string domain, bool write) =>
        Methods.SingleOrDefault(item => item.Method == method && item.Domain == domain && item.IsWrite == write)
        ?? throw new ArgumentException($"Unsupported HYDRA {domain} {(write ? "write" : "read")} method.");

    /// <summary>
    /// Checks the schema subset the catalog uses: known names only, required names present, and
    /// each value of its declared type, length and inclusive range.
    /// </summary>
    public static void Validate(HydraControlMethodDefinition definition, JsonElement parameters)
    {
        var schema = definition.ParametersSchema;
        var properties = schema.GetProperty("properties");
        foreach (var parameter in parameters.EnumerateObject())
        {
            if (!properties.TryGetProperty(parameter.Name, out var rule))
                throw new ArgumentException("Unknown parameter: " + parameter.Name + ".");
            var value = parameter.Value;
            var valid = rule.GetProperty("type").GetString() switch
            {
                "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
                "number" => value.ValueKind == JsonValueKind.Number,
                "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "string" => value.ValueKind == JsonValueKind.String &&
                    (!rule.TryGetProperty("maxLength", out var maxLength) || value.GetString()!.Length <= maxLength.GetInt32()),
                _ => false
            };
            if (valid && value.ValueKind == JsonValueKind.Number)
                valid = (!rule.TryGetProperty("minimum", out var minimum) || value.GetDouble() >= minimum.GetDouble()) &&
                    (!rule.TryGetProperty("maximum", out var maximum) || value.GetDouble() <= maximum.GetDouble());
            if (!valid) throw new ArgumentException("Invalid parameter: " + parameter.Name + ".");
        }
        if (schema.TryGetProperty("required", out var required))
            foreach (var name in required.EnumerateArray())
                if (!parameters.TryGetProperty(name.GetString()!, out _))
                    throw new ArgumentException("Missing parameter: " + name.GetString() + ".");
    }

    /// <summary>
    /// Matches the handler's argument rules: method and parameters always, dryRun and
    /// confirmHardwareWrite only for writes.
    /// </summary>
    public static object ToolInputSchema(string domain, bool write)
    {
        var properties = new Dictionary<string, object>
        {
            ["method"] = new { type = "string", maxLength = 96, description = $"A {domain} {(write ? "write" : "read")} method from get_hydra_control_catalog." },
            ["parameters"] = new { type = "object", description = "The method's parameters as listed in the catalog." }
        };
        if (write)
        {
            properties["dryRun"] = new { type = "boolean", @default = false, description = "Validates without dispatching." };
            properties["confirmHardwareWrite"] = new { type = "boolean", @default = false, description = "Must be true for a real write." };
        }
        return new { type = "object", properties, required = new[] { "method", "parameters" }, additionalProperties = false };
    }

    private static HydraControlMethodDefinition Read(string method, string domain, string description, JsonElement? parameters = null) =>
        new(method, domain, false, description, parameters ?? NoParameters,
            parameters is null ? Json(new { }) : Json(new { gpuId = domain + "-1" }));

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
}

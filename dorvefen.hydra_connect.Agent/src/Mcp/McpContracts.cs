/*
 * Decides whether a reported Hydra version is supported and builds the JSON Schema returned as
 * each tool's result contract. Schemas are built from compact "name:type" field lists, wrapped in
 * an envelope that requires schemaVersion and snapshotId. The envelope offers anyOf alternatives:
 * the tool's success shape, a shared error shape and, for writing tools, a dry-run shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorvefen.hydra_connect.Agent.Mcp;

internal static class McpHydraCompatibility
{
    public const string RequiredVersion = "2.3.2.5";

    public static string Code(bool available, string? version) => !available
        ? "hydra_unavailable"
        : string.Equals(version?.Trim(), RequiredVersion, StringComparison.Ordinal)
            ? "compatible"
            : "hydra_version_unsupported";

    public static bool IsCompatible(bool available, string? version) =>
        Code(available, version) == "compatible";
}

internal static class McpOutputSchemas
{
    /// <summary>
    /// An unlisted tool name throws, so every exposed tool needs a field list here.
    /// </summary>
    public static object ForTool(string name)
    {
        string fields = name switch
        {
            "get_client_status" or "set_start_with_windows" or "set_hydra_app_pack_folder" =>
                "agentVersion:string environment:string registered:boolean discordLinked:boolean writesAuthorized:boolean writeAuthorizationCode:string update:object",
            "get_mcp_capabilities" =>
                "endpoint:string transport:string writeAuthorization:object protocols:array tools:array resources:array history:object features:object",
            "get_hydra_control_catalog" =>
                "protocolVersion:integer methodCount:integer methods:array workflow:object warnings:array",
            "read_hydra_cpu_control" or "read_hydra_nvidia_control" or "read_hydra_radeon_control" or
            "write_hydra_cpu_control" or "write_hydra_nvidia_control" or "write_hydra_radeon_control" =>
                "method:string response:object readbackRequired:boolean warnings:array",
            "read_hydra_monitoring_control" or "write_hydra_monitoring_control" =>
                "method:string response:object readbackRequired:boolean warnings:array",
            "get_hydra_status" =>
                "telemetryOnline:boolean timestampUtc:string sensorCount:integer sensorsTruncated:boolean",
            "list_hydra_sensors" or "get_hydra_telemetry" =>
                "totalSensorCount:integer totalMatched:integer offset:integer count:integer sensors:array",
            "get_system_health" =>
                "status:string issues:array temperatureAssessment:object cpu:object gpu:object",
            "get_active_limits" =>
                "hasActiveLimits:boolean activeCount:integer active:array pressure:array cpuCeilings:array configured:array note:string",
            "get_core_health" => "cores:array",
            "get_sensor_history" =>
                "timestampUtc:string requestedSeconds:integer frameCount:integer includeStale:boolean series:array",
            "compare_snapshots" =>
                "fromSnapshotId:string toSnapshotId:string fromTimestampUtc:string toTimestampUtc:string count:integer changes:array",
            "get_hydra_changes" =>
                "nextCursor:string baseline:boolean timestampUtc:string totalMatched:integer count:integer changes:array",
            "get_benchmark_analysis" =>
                "kind:string runId:string state:string startedUtc:string telemetryCoverage:object telemetry:array coreHealth:object result:object correlationPrecision:string",
            "list_hydra_logs" => "available:boolean count:integer files:array",
            "read_hydra_log" => "path:string content:string",
            "search_logs" =>
                "query:string sources:array count:integer truncated:boolean timestampPrecision:string matches:array",
            "get_wireview_status" => "available:boolean code:string devices:array writesEnabled:boolean writesAvailable:boolean",
            "bind_wireview_device" => "success:boolean code:string",
            "control_ycruncher" or
            "write_wireview_configuration" or "control_cb23" => "success:boolean code:string",
            "get_ycruncher_status" or "get_cb23_status" => "available:boolean state:string logLines:array",
            _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Missing MCP result contract.")
        };
        // Every tool's result may match its own success shape or the shared error shape.
        List<object> success = [Object(fields), ErrorSchema()];
        // Tools whose names start with write_, plus control_cb23 and control_ycruncher, may also
        // return the dry-run validation shape.
        if (name.StartsWith("write_", StringComparison.Ordinal) ||
            name is "control_cb23" or "control_ycruncher")
        {
            success.Add(Object(
                "dryRun:boolean parametersValid:boolean executable:boolean code:string " +
                "valid:boolean writesAuthorized:boolean writeAuthorizationCode:string"));
        }
        // schemaVersion is fixed at 2.0.0, and snapshotId is either null or exactly 24 hexadecimal
        // characters; both keys are required in every alternative.
        return new
        {
            type = "object",
            properties = new Dictionary<string, object>
            {
                ["schemaVersion"] = new { type = "string", @const = "2.0.0" },
                ["snapshotId"] = new { type = new[] { "string", "null" }, pattern = "^[0-9A-Fa-f]{24}$" }
            },
            required = new[] { "schemaVersion", "snapshotId" },
            anyOf = success.ToArray()
        };
    }

    private static object Object(string fields)
    {
        // Fields are split on single spaces and then on colons, so "path:string content:string"
        // becomes two properties; a repeated name makes ToDictionary throw, and a doubled space
        // leaves an empty field without a type part.
        Dictionary<string, object> properties = fields.Split(' ').ToDictionary(
            field => field.Split(':')[0],
            field => (object)new { type = field.Split(':')[1] },
            StringComparer.Ordinal);
        // Every listed field is required, so a success result must carry all of them.
        return new
        {
            type = "object",
            properties,
            required = properties.Keys.ToArray()
        };
    }

    /// <summary>
    /// Only the error object is required at the top; inside it code, message and retryable are
    /// required, while details and hydraResponse are optional.
    /// </summary>
    private static object ErrorSchema() => new
    {
        type = "object",
        properties = new
        {
            error = new
            {
                type = "object",
                properties = new Dictionary<string, object>
                {
                    ["code"] = new { type = "string" },
                    ["message"] = new { type = "string" },
                    ["retryable"] = new { type = "boolean" },
                    ["details"] = new { type = "object" },
                    ["hydraResponse"] = new { type = "object" }
                },
                required = new[] { "code", "message", "retryable" }
            }
        },
        required = new[] { "error" }
    };
}

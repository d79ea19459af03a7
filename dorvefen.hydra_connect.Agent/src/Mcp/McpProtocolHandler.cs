/*
 * Answers JSON-RPC 2.0 requests for a local assistant protocol. Handle checks the envelope and
 * protocol headers, then routes discovery, initialization, listing, resource reads and tool calls
 * to result builders. Read tools take a snapshot from the telemetry provider, record it in the
 * shared history and shape sensors through Select, so snapshot IDs, cursors and history windows
 * all resolve against that one history instance. Control tools check every argument with the
 * Optional/Required helpers, answer dry-runs from client, device and benchmark state without
 * dispatching, and otherwise pass the request to the control provider. Results are wrapped with
 * schema and server metadata, and failures become JSON-RPC errors or structured tool errors with
 * stable codes.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Contracts;
using static dorvefen.hydra_connect.Agent.Mcp.McpTelemetryAnalysis;

namespace dorvefen.hydra_connect.Agent.Mcp;

public sealed partial class McpProtocolHandler
{
    /// <summary>
    /// Source of raw snapshots. ReadCurrentSnapshot records every read into _history, while
    /// RequireCompatibleHydra reads it directly to check the host version without recording a
    /// frame.
    /// </summary>
    private readonly IMcpTelemetryProvider _telemetry;

    /// <summary>
    /// Stamped into every tool result by AddContractMetadata and the ToolError overloads, into
    /// ServerMetadata and into get_mcp_capabilities, so clients can detect changes in the shape of
    /// structured content.
    /// </summary>
    public const string SchemaVersion = "2.0.0";
    /// <summary>
    /// The only version that turns on the stricter header and metadata rules in
    /// ValidateProtocolHeaders (see IsModern), and the only one DiscoverResult advertises;
    /// initialize never negotiates it.
    /// </summary>
    public const string ModernProtocolVersion = "2026-07-28";
    /// <summary>
    /// Answer of InitializeResult when the client asks for no version, an unknown one or the modern
    /// one.
    /// </summary>
    public const string LatestLegacyProtocolVersion = "2025-11-25";

    /// <summary>
    /// Accepted values of the protocol-version header. A header outside this set fails with -32022,
    /// and the error data lists the set in ordinal order, as get_mcp_capabilities does.
    /// </summary>
    private static readonly HashSet<string> SupportedVersions = new()
    {
        "2024-11-05", "2025-03-26", "2025-06-18", "2025-11-25", ModernProtocolVersion
    };
    /// <summary>
    /// Shared ceiling for the sensorIds count, offset and limit in Select and in the selection
    /// schemas. With no limit given, Select returns up to this many sensors, so a catalog of at
    /// most this size comes back in one page.
    /// </summary>
    private const int MaximumSelectedSensors = 5000;

    private readonly IHydraLogSource _logs;
    private readonly IMcpControlProvider _controls;
    private readonly McpTelemetryHistory _history;
    private readonly SemaphoreSlim _analysisAdmission;

    /// <summary>
    /// Schema text for the values of write_wireview_configuration. It only informs clients; the
    /// real range checks happen in WireViewConfigurationEditor.Validate, so a changed range must be
    /// edited in both places.
    /// </summary>
    private const string WireViewValuesDescription = "Values by action: go_to_screen/set_default_screen [screen 0..4: Main, Simple, Current, Temperature, Status]; set_backlight [integer 10..100]; set_fan_mode [0 Curve|1 Fixed]; set_fan_temperature_source [0 TsIn|1 TsOut|2 Ts1|3 Ts2|4 Tmax]; set_fan_duty_minimum/set_fan_duty_maximum [integer 0..100]; set_fan_temperature_range [minimum, maximum] in 0.1 C, 0..125 and minimum < maximum; set_temperature_limit [40..100 in 0.1 C]; set_current_limit [integer 10..100 A]; set_wire_current_limit [2..20 in 0.1 A]; set_power_limit [integer 100..1200 W]; set_imbalance_limit [integer 5..100 percent]; set_imbalance_current_limit [integer 1..20 A]; set_shutdown_wait [integer 0..60 s]; set_logging_interval [integer 5..255 s]; set_fault_routing [fault 0..5, display 0|1, buzzer 0|1, softPower 0|1, hardPower 0|1]; set_current_scale [0 5A|1 10A|2 15A|3 20A]; set_power_scale [0 Auto|1 300W|2 600W]; set_rotation [0 0deg|1 180deg]; set_timeout_mode [0 Static|1 Cycle|2 Sleep]; set_cycle_timeout [cycleSeconds, timeoutSeconds], both integers 1..255; set_theme [integer 0..5 for ThemeTg1..6].";

    /// <summary>
    /// Pairs a catalog descriptor with the reading that has the same Index; Select builds these
    /// only for descriptors that have a reading.
    /// </summary>
    private sealed record SensorItem(SensorDescriptor Descriptor, SensorReading Reading);
    /// <summary>
    /// One page from Select: Items holds at most limit entries starting at offset, while
    /// TotalMatched counts every match before paging, so a client can tell how many entries remain.
    /// </summary>
    private sealed record SensorSelection(IReadOnlyList<SensorItem> Items, int TotalMatched, int Offset);
    /// <summary>
    /// Static description of a readable resource. Each Uri must equal a literal that ReadResource
    /// tests, or the listed resource would answer Resource not found.
    /// </summary>
    private sealed record McpResourceDefinition(string Uri, string Name, string Title, string Description, string MimeType);

    /// <summary>
    /// Serialized shape of one sensor in get_hydra_telemetry. It is a named record rather than an
    /// anonymous type so that Value and AgeMs can carry serializer attributes.
    /// </summary>
    private sealed record McpTelemetrySensor
    {
        public required int Index { get; init; }
        public required string Id { get; init; }
        public required string Group { get; init; }
        public required string Name { get; init; }
        public required string Unit { get; init; }
        public required int Decimals { get; init; }
        public required string Source { get; init; }
        /// <summary>
        /// Holds whatever Accuracy(descriptor) returns; typed as object, so System.Text.Json
        /// serializes it by its runtime type.
        /// </summary>
        public required object Accuracy { get; init; }
        /// <summary>
        /// Condition Never keeps the value key in the JSON even when it is null, whatever default
        /// ignore condition the serializer options set, so a reading without a value shows an
        /// explicit null instead of a missing field.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public double? Value { get; init; }
        public required int Flags { get; init; }
        public required bool Valid { get; init; }
        public required bool Stale { get; init; }
        /// <summary>
        /// Same rule as Value: a reading without an age is sent as ageMs null rather than left out.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public long? AgeMs { get; init; }
    }

    /// <summary>
    /// Only telemetry is mandatory; a missing log source, control provider or history is replaced
    /// by a default instance. Snapshot IDs and change cursors resolve only inside the history
    /// instance held here, so handlers that must honor each other's IDs need the same
    /// McpTelemetryHistory passed in.
    /// </summary>
    public McpProtocolHandler(IMcpTelemetryProvider telemetry, IHydraLogSource? logs = null,
        IMcpControlProvider? controls = null, McpTelemetryHistory? history = null)
    {
        _telemetry = telemetry;
        _logs = logs ?? new HydraLogSource();
        _controls = controls ?? new UnavailableMcpControlProvider();
        _history = history ?? new McpTelemetryHistory();
        _analysisAdmission = new SemaphoreSlim(2, 2);
    }

    /// <summary>
    /// Checks the JSON-RPC envelope in a fixed order (jsonrpc, id, method, protocol headers) and
    /// stops at the first failure. An unusable id is reported with a null id, while later errors
    /// echo the request id. Requests without an id are notifications and get 202 Accepted once the
    /// headers pass. All other requests are routed by method, and only tools/call receives the
    /// cancellation token after the first check.
    /// </summary>
    public McpHttpResponse Handle(JsonElement root, McpRequestContext context,
        CancellationToken cancellationToken = default)
    {
        // Throws OperationCanceledException before any parsing when the caller has already
        // cancelled; this is not turned into a JSON-RPC error here.
        cancellationToken.ThrowIfCancellationRequested();
        // -32600 is the JSON-RPC Invalid Request code. The body must be an object whose jsonrpc
        // member is exactly the string 2.0, so a numeric 2.0 or a missing member both fail with
        // HTTP 400.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("jsonrpc", out var version) ||
            version.ValueKind != JsonValueKind.String || version.GetString() != "2.0")
            return Error(null, -32600, "Invalid Request", 400);

        // Clone copies the id out of the request document so it stays usable in the response after
        // that document is disposed. A missing id yields null, which marks a notification.
        var id = root.TryGetProperty("id", out var rawId) ? (JsonElement?)rawId.Clone() : null;
        // Only strings and numbers that fit in Int64 pass. An explicit JSON null, a boolean, an
        // object or a fractional number such as 1.5 is rejected, and the error carries a null id
        // because the given one cannot be echoed.
        if (id is { ValueKind: not JsonValueKind.String } idValue &&
            (idValue.ValueKind != JsonValueKind.Number || !idValue.TryGetInt64(out _)))
            return Error(null, -32600, "Request id must be a string or integer", 400);
        // A missing or non-string method is Invalid Request as well, but unlike the id check this
        // response echoes the parsed id.
        if (!root.TryGetProperty("method", out var methodElement) || methodElement.ValueKind != JsonValueKind.String)
            return Error(id, -32600, "Invalid Request", 400);
        var method = methodElement.GetString()!;

        // Header checks run before the notification branch, so a notification with mismatched
        // protocol headers still gets an error response instead of 202.
        var protocolValidation = ValidateProtocolHeaders(root, method, context, id);
        if (protocolValidation is not null) return protocolValidation;

        // No id means no result is owed: every notification, known or not, is acknowledged with
        // 202 Accepted and nothing is executed.
        if (id is null)
            return McpHttpResponse.Accepted;

        // Unknown methods get -32601 (Method not found). Modern-protocol requests receive HTTP 404
        // for them, while older versions keep HTTP 200 with the error in the body. prompts/get is
        // checked in ValidateProtocolHeaders but has no route here, so it ends in this branch.
        return method switch
        {
            "server/discover" => Success(id, DiscoverResult()),
            "initialize" => Success(id, InitializeResult(root)),
            "ping" => Success(id, new Dictionary<string, object?>()),
            "tools/list" => Success(id, ToolsListResult()),
            "tools/call" => CallTool(root, id, cancellationToken),
            "resources/list" => Success(id, ResourcesListResult()),
            "resources/read" => ReadResource(root, id, IsModern(context)),
            _ => Error(id, -32601, "Method not found", IsModern(context) ? 404 : 200)
        };
    }

    /// <summary>
    /// Returns null when the request may proceed, or else the first error response. Checks that
    /// apply to every version come first: a supported header version, and agreement between the
    /// header and an optional body _meta version. The remaining checks apply only when the header
    /// names the modern version.
    /// </summary>
    private static McpHttpResponse? ValidateProtocolHeaders(JsonElement root, string method,
        McpRequestContext context, JsonElement? id)
    {
        // An empty or missing header skips this check. A header naming any version outside
        // SupportedVersions is rejected before the body is examined further.
        if (!string.IsNullOrEmpty(context.ProtocolVersion) && !SupportedVersions.Contains(context.ProtocolVersion))
            return Error(id, -32022, "Unsupported protocol version", 400,
                new { supported = SupportedVersions.Order(StringComparer.Ordinal).ToArray() });
        // When the body carries a _meta protocol version, it must be a string equal to the header
        // value. With no header, any body version differs from the null header, so a body that
        // declares a version without the header is rejected.
        if (root.TryGetProperty("params", out var parameters) &&
            parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("_meta", out var bodyMeta) &&
            bodyMeta.ValueKind == JsonValueKind.Object &&
            bodyMeta.TryGetProperty("io.modelcontextprotocol/protocolVersion", out var bodyVersion) &&
            (bodyVersion.ValueKind != JsonValueKind.String || bodyVersion.GetString() != context.ProtocolVersion))
            return Error(id, -32020, "MCP header and metadata protocol versions differ", 400);
        // Everything below applies only to the modern version; legacy clients need neither the
        // Mcp-Method header nor body metadata.
        if (!IsModern(context)) return null;
        // The Mcp-Method header, after optional base64 decoding, must equal the body method
        // exactly (ordinal, case-sensitive). A header that cannot be decoded becomes null and
        // therefore mismatches.
        if (!string.Equals(DecodeHeader(context.Method), method, StringComparison.Ordinal))
            return Error(id, -32020, "Mcp-Method header mismatch", 400);
        // Modern requests must carry params._meta with the modern version string. Unlike the
        // optional check above, leaving it out is an error here (-32602, invalid params).
        if (!root.TryGetProperty("params", out parameters) || parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("_meta", out var meta) || meta.ValueKind != JsonValueKind.Object ||
            !meta.TryGetProperty("io.modelcontextprotocol/protocolVersion", out var metaVersion) ||
            metaVersion.ValueKind != JsonValueKind.String || metaVersion.GetString() != ModernProtocolVersion)
            return Error(id, -32602, "Missing or invalid MCP protocol metadata", 400);
        // Client capabilities must be present as an object; their content is not inspected.
        if (!meta.TryGetProperty("io.modelcontextprotocol/clientCapabilities", out var capabilities) ||
            capabilities.ValueKind != JsonValueKind.Object)
            return Error(id, -32602, "Missing or invalid MCP client capabilities", 400);
        // For methods that address one named item, the Mcp-Name header must match the body's uri
        // for resources/read and its name for the others. A missing or non-string body value fails
        // even when the header is empty.
        if (method is "tools/call" or "resources/read" or "prompts/get")
        {
            string key = method == "resources/read" ? "uri" : "name";
            var bodyName = parameters.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (bodyName is null || !string.Equals(DecodeHeader(context.Name), bodyName, StringComparison.Ordinal))
                return Error(id, -32020, "Mcp-Name header mismatch", 400);
        }
        return null;
    }

    /// <summary>
    /// Values without the =?base64? prefix pass through unchanged, null included. Prefixed values
    /// must end in ?=, and the text between the 9-character prefix and the 2-character suffix is
    /// decoded. Example: for a 20-character value the payload is the 9 characters starting at index
    /// 9.
    /// </summary>
    private static string? DecodeHeader(string? value)
    {
        if (value is null || !value.StartsWith("=?base64?", StringComparison.Ordinal)) return value;
        // A prefixed value without the closing ?= is treated as undecodable, which callers see as
        // a header mismatch.
        if (!value.EndsWith("?=", StringComparison.Ordinal)) return null;
        try
        {
            var encoded = value.AsSpan(9, value.Length - 2 - 9).ToString();
            // The second UTF8Encoding argument makes invalid byte sequences throw instead of being
            // replaced, so the catch below rejects them along with bad base64.
            return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(encoded));
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ordinal comparison against the modern version. A null header or any other version counts as
    /// legacy, which selects the lenient HTTP statuses used in Handle and ReadResource.
    /// </summary>
    private static bool IsModern(McpRequestContext context)
        => string.Equals(context.ProtocolVersion, ModernProtocolVersion, StringComparison.Ordinal);

    /// <summary>
    /// Advertises tools and resources only, with neither resource subscriptions nor list-change
    /// notifications; no prompts capability is declared.
    /// </summary>
    private static object Capabilities() => new
    {
        tools = new { },
        resources = new { subscribe = false, listChanged = false }
    };
    /// <summary>
    /// Answer to server/discover. It lists only the modern version and lets the result be cached
    /// for 300000 ms, that is 300 s.
    /// </summary>
    private static object DiscoverResult() => new Dictionary<string, object?>
    {
        ["resultType"] = "complete",
        ["supportedVersions"] = new[] { ModernProtocolVersion },
        ["capabilities"] = Capabilities(),
        ["instructions"] = Instructions, ["ttlMs"] = 300000, ["cacheScope"] = "public",
        ["_meta"] = ServerMetadata()
    };

    /// <summary>
    /// Echoes the client's requested version when it is a supported legacy version. A missing,
    /// non-string, unknown or modern request gets the newest legacy version instead. Example: a
    /// client asking for the modern version receives the legacy fallback, because the modern
    /// version is offered only through server/discover.
    /// </summary>
    private static object InitializeResult(JsonElement root)
    {
        var requested = root.TryGetProperty("params", out var parameters) && parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("protocolVersion", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
        return new { protocolVersion = requested is not null && SupportedVersions.Contains(requested) && requested is not ModernProtocolVersion ? requested : LatestLegacyProtocolVersion, capabilities = Capabilities(), serverInfo = ServerInfo(), instructions = Instructions };
    }

    /// <summary>
    /// The tool list is rebuilt on each call because AvailableToolDefinitions depends on build
    /// flags; the cache hint is the same as for server/discover.
    /// </summary>
    private static object ToolsListResult() => new Dictionary<string, object?>
    {
        ["resultType"] = "complete",
        ["tools"] = AvailableToolDefinitions(), ["ttlMs"] = 300000, ["cacheScope"] = "public",
        ["_meta"] = ServerMetadata()
    };

    /// <summary>
    /// Lists every ResourceDefinitions entry without filtering. The catalog is listed even when the
    /// host is incompatible, although reading it later checks compatibility.
    /// </summary>
    private static object ResourcesListResult() => new Dictionary<string, object?>
    {
        ["resources"] = ResourceDefinitions.Select(resource => new
        {
            resource.Uri,
            resource.Name,
            resource.Title,
            resource.Description,
            resource.MimeType
        }).ToArray(),
        ["_meta"] = ServerMetadata()
    };

    /// <summary>
    /// Serves the two literal URIs. The guide needs no host, while the catalog first requires a
    /// compatible host version and then records a fresh snapshot in history. Error codes depend on
    /// the protocol: modern requests get -32602 with HTTP 400, legacy ones -32002 with HTTP 200.
    /// </summary>
    private McpHttpResponse ReadResource(JsonElement root, JsonElement? id, bool modern)
    {
        // Missing params, a missing uri or a non-string uri is an invalid-parameters error, raised
        // before any resource is touched.
        if (!root.TryGetProperty("params", out var parameters) || parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("uri", out var uriElement) || uriElement.ValueKind != JsonValueKind.String)
            return Error(id, -32602, "Invalid resource parameters", modern ? 400 : 200);

        var requestedUri = uriElement.GetString()!;
        try
        {
            string mimeType; string text;
            if (requestedUri == "hydra://mcp/guide")
            {
                mimeType = "text/markdown";
                text = ResourceGuide;
            }
            else if (requestedUri == "hydra://telemetry/catalog")
            {
                // Throws McpToolException when the host is unreachable or runs the wrong version;
                // the catch below turns it into a non-retryable resource error.
                RequireCompatibleHydra();
                mimeType = "application/json";
                // default(JsonElement) has ValueKind Undefined, which every argument helper treats
                // as no arguments. Select then applies no filter, so the catalog lists every
                // sensor that has a reading, up to MaximumSelectedSensors.
                text = JsonSerializer.Serialize(AddContractMetadata(BuildSensorList(ReadCurrentSnapshot(), default)), Protocol.Json);
            }
            else
            {
                return Error(id, modern ? -32602 : -32002, "Resource not found", modern ? 400 : 200);
            }

            return Success(id, new Dictionary<string, object?>
            {
                ["contents"] = new[]
                {
                    new { uri = requestedUri, mimeType, text }
                },
                ["_meta"] = ServerMetadata()
            });
        }
        catch (McpToolException ex)
        {
            // Compatibility failures report retryable false and name the single required host
            // version in the error data.
            return Error(id, modern ? -32602 : -32002, ex.Message, modern ? 400 : 200,
                new { code = ex.Code, requiredHydraVersion = McpHydraCompatibility.RequiredVersion, retryable = false });
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or TimeoutException
            or UnauthorizedAccessException or JsonException)
        {
            // I/O, timeout, access and parse failures while reading telemetry are reported as
            // temporary and retryable, without the exception text.
            return Error(id, modern ? -32602 : -32002, "Resource is temporarily unavailable", modern ? 400 : 200,
                new { retryable = true });
        }
    }

    /// <summary>
    /// Classifies a tool call as changing state. Names starting with write_ or set_, plus three
    /// listed control tools, count as mutating unless the arguments are an object whose dryRun is
    /// the JSON literal true. A dryRun of false, the string "true" or non-object arguments still
    /// count as mutating. Example: control_cb23 with action stop and no dryRun is mutating.
    /// </summary>
    private static bool IsMutatingCall(string name, JsonElement arguments)
    {
        if (!name.StartsWith("write_", StringComparison.Ordinal) &&
            !name.StartsWith("set_", StringComparison.Ordinal) &&
            name is not "bind_wireview_device" and not "control_cb23" and not "control_ycruncher")
            return false;
        return arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("dryRun", out var dryRun) ||
            dryRun.ValueKind is not JsonValueKind.True;
    }

    /// <summary>
    /// Decides whether a tool call must pass the host version check. Dry-runs of the listed write
    /// and benchmark tools are exempt, and so is a stop action for either benchmark tool, so
    /// diagnosis and stopping owned runs still work against an incompatible host. Every other
    /// listed tool needs the check; status, capability and catalog tools not named in the list skip
    /// it.
    /// </summary>
    private static bool RequiresCompatibleHydra(string name, JsonElement arguments)
    {
        if (arguments.ValueKind == JsonValueKind.Object &&
            arguments.TryGetProperty("dryRun", out var dryRun) &&
            dryRun.ValueKind == JsonValueKind.True &&
            name is "write_hydra_cpu_control" or "write_hydra_nvidia_control" or
                "write_hydra_radeon_control" or "write_hydra_monitoring_control" or "write_wireview_configuration" or
                "control_cb23" or "control_ycruncher")
            return false;
        // Only stop is exempt. A control_ycruncher renew therefore needs a compatible host, while
        // stopping the same run does not.
        if (name is "control_cb23" or "control_ycruncher" &&
            arguments.ValueKind == JsonValueKind.Object &&
            arguments.TryGetProperty("action", out var action) &&
            action.ValueKind == JsonValueKind.String &&
            action.GetString() == "stop")
            return false;
        // A tool name missing from this list skips the version check entirely, so new tools that
        // reach the host must be added here.
        return name is "read_hydra_cpu_control" or "set_start_with_windows" or "get_benchmark_analysis" or "read_hydra_nvidia_control" or "read_hydra_radeon_control" or "set_hydra_app_pack_folder" or "write_hydra_cpu_control" or "write_hydra_nvidia_control" or "write_hydra_radeon_control" or "read_hydra_monitoring_control" or "write_hydra_monitoring_control" or "bind_wireview_device" or "write_wireview_configuration" or "control_cb23" or "control_ycruncher" or "get_system_health" or "get_active_limits" or "compare_snapshots" or "get_hydra_changes" or "list_hydra_sensors" or "get_sensor_history" or "get_hydra_telemetry" or
            "get_core_health" or "list_hydra_logs" or "read_hydra_log" or "search_logs";
    }

    /// <summary>
    /// Reads the version from a fresh telemetry read without recording it in history. Read failures
    /// of the listed kinds become hydra_unavailable, and a version other than the supported one
    /// becomes hydra_version_unsupported. Both messages say nothing was dispatched, so this must
    /// run before any dispatch.
    /// </summary>
    private void RequireCompatibleHydra()
    {
        string? version;
        try
        {
            version = _telemetry.Read().Catalog.Source.AppVersion;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or
            UnauthorizedAccessException or JsonException)
        {
            throw new McpToolException("hydra_unavailable",
                "HYDRA must be running with Shared Memory enabled; no operation was dispatched.");
        }
        // true is passed as the availability flag because reaching this line means a snapshot was
        // read; the version string then decides.
        if (!McpHydraCompatibility.IsCompatible(true, version))
            throw new McpToolException("hydra_version_unsupported",
                "MCP requires exactly HYDRA 2.3.2.5. Start the supported release; no operation was dispatched.");
    }

    /// <summary>
    /// Post-processes a dry-run result. Only results whose serialized form has dryRun true and
    /// executable true are checked against the host version. If the check fails, the result is
    /// rebuilt as a dictionary with executable false, the failure code, and every would-* flag that
    /// is present set to false, so a dry-run never promises an action the version check would
    /// block. All other results are returned unchanged.
    /// </summary>
    private object CheckDryRunCompatibility(object result)
    {
        // The result is serialized so that any anonymous result shape can be inspected by property
        // name.
        var element = JsonSerializer.SerializeToElement(result, Protocol.Json);
        if (!element.TryGetProperty("dryRun", out var dryRun) || dryRun.ValueKind != JsonValueKind.True ||
            !element.TryGetProperty("executable", out var executable) ||
            executable.ValueKind != JsonValueKind.True) return result;
        try
        {
            RequireCompatibleHydra();
        }
        catch (McpToolException ex)
        {
            // Each value is cloned so the dictionary stays usable independently of the temporary
            // element.
            var dictionary = element.EnumerateObject().ToDictionary(
                property => property.Name,
                property => (object?)property.Value.Clone(),
                StringComparer.Ordinal);
            dictionary["executable"] = false;
            dictionary["code"] = ex.Code;
            foreach (var name in new[]
            {
                "wouldWriteHardware", "wouldChangeMonitoring", "wouldPersistToNvm",
                "wouldVerifyReadbackAndRollback", "wouldStart"
            })
            {
                // Only flags that are already present are cleared; adding missing ones would
                // change the result shape of tools that never report them.
                if (dictionary.ContainsKey(name)) dictionary[name] = false;
            }
            return dictionary;
        }
        return result;
    }

    /// <summary>
    /// Rejects any argument, then returns the provider's client state unchanged.
    /// </summary>
    private object BuildClientStatus(JsonElement arguments)
    {
        RequireNoArguments(arguments);
        return _controls.GetClientState();
    }

    /// <summary>
    /// Reports what this build and the current host allow. A failed snapshot read leaves frame
    /// null, which sets host compatibility to false and sends snapshotId and detectedVersion as
    /// null instead of failing the call. A successful read is recorded in history like any other
    /// current read.
    /// </summary>
    private object BuildCapabilities(JsonElement arguments)
    {
        RequireNoArguments(arguments);
        McpSnapshotFrame? frame = null;
        try { frame = ReadCurrentSnapshot(); }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or TimeoutException or
            UnauthorizedAccessException or JsonException)
        {
            // HYDRA availability is already reported by get_client_status.
        }
        var client = _controls.GetClientState();
        // Tool names are read back from the serialized definitions because the definitions are
        // anonymous objects; the list therefore matches tools/list exactly.
        var toolNames = AvailableToolDefinitions().Select(tool =>
            JsonSerializer.SerializeToElement(tool, Protocol.Json).GetProperty("name").GetString()!).ToArray();
        // The per-domain read and write counts are literals, not read from HydraControlApi, so
        // they stay accurate only if kept in step by hand. websitePublicationPeriodMs follows the
        // snapshot's polling period when the website follows monitoring (null without a frame) and
        // is 1000 otherwise.
        return new
        {
            schemaVersion = SchemaVersion,
            snapshotId = frame?.SnapshotId,
            endpoint = AgentBuild.LocalMcpEndpoint,
            transport = "streamable_http_stateless",
            writeAuthorization = new
            {
                authorized = client.WritesAuthorized,
                code = client.WriteAuthorizationCode,
                requiresDiscordLogin = true
            },
            hydraCompatibility = new
            {
                compatible = McpHydraCompatibility.IsCompatible(frame is not null, frame?.Snapshot.Catalog.Source.AppVersion),
                code = McpHydraCompatibility.Code(frame is not null, frame?.Snapshot.Catalog.Source.AppVersion),
                requiredVersion = client.McpRequiredHydraVersion,
                detectedVersion = frame?.Snapshot.Catalog.Source.AppVersion
            },
            protocols = SupportedVersions.Order(StringComparer.Ordinal).ToArray(),
            tools = toolNames,
            resources = ResourceDefinitions.Select(resource => resource.Uri).ToArray(),
            history = new
            {
                @volatile = true,
                retentionSeconds = McpTelemetryHistory.MaximumHistorySeconds,
                maximumFrames = McpTelemetryHistory.MaximumFrames
            },
            features = new
            {
                healthAnalysis = true,
                sensorHistory = true,
                snapshotComparison = true,
                changeCursor = true,
                benchmarkCorrelation = true,
                structuredLogSearch = true,
                dryRun = true,
                writesAuthorized = client.WritesAuthorized,
                writeAuthorizationCode = client.WriteAuthorizationCode,
                wireViewWrites = AgentBuild.WireViewWritesEnabled,
                yCruncher = AgentBuild.YCruncherControlEnabled,
                hydraControl = new
                {
                    available = AgentBuild.HydraControlEnabled && McpHydraCompatibility.IsCompatible(frame is not null, frame?.Snapshot.Catalog.Source.AppVersion),
                    protocolVersion = 1,
                    methods = HydraControlApi.Methods.Count,
                    cpu = new { read = 8, write = 11 },
                    nvidia = new { read = 18, write = 15 },
                    radeon = new { read = 16, write = 13 },
                    monitoring = new
                    {
                        read = 1,
                        write = 1,
                        defaultPollingPeriodMs = HydraMonitoringDefaults.PollingPeriodMs,
                        websitePublicationPeriodMs = AgentBuild.WebsiteFollowsHydraMonitoring
                            ? frame?.Snapshot.Catalog.Source.PollingPeriodMs
                            : 1000,
                        websitePublicationFollowsHydra = AgentBuild.WebsiteFollowsHydraMonitoring
                    },
                    gpuIdentifiers = "per-process aliases",
                    realWritesRequireConfirmation = true
                }
            }
        };
    }

    /// <summary>
    /// Filters HydraControlApi.Methods by domain and access. Missing or empty arguments default to
    /// all, and other values outside the allowed sets throw ArgumentException. Example: domain cpu
    /// with access write keeps only items whose Domain is cpu and whose IsWrite is true; access
    /// read keeps those with IsWrite false.
    /// </summary>
    private static object BuildHydraControlCatalog(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "domain", "access");
        var domain = OptionalString(arguments, "domain", 16);
        var access = OptionalString(arguments, "access", 16);
        if (string.IsNullOrEmpty(domain)) domain = "all";
        if (string.IsNullOrEmpty(access)) access = "all";
        if (domain is not ("all" or "cpu" or "nvidia" or "radeon" or "monitoring")) throw new ArgumentException("Unsupported HYDRA control domain.");
        if (access is not ("all" or "read" or "write")) throw new ArgumentException("access must be all, read or write.");
        var methods = HydraControlApi.Methods
            .Where(item => domain == "all" || item.Domain == domain)
            .Where(item => access == "all" || (access == "write") == item.IsWrite)
            .Select(item => new { item.Method, item.Domain, access = item.IsWrite ? "write" : "read", item.Description, parametersSchema = item.ParametersSchema, exampleParameters = item.ExampleParameters, timeoutMilliseconds = item.TimeoutMilliseconds })
            .ToArray();
        return new
        {
            protocolVersion = 1,
            methodCount = methods.Length,
            methods,
            workflow = new
            {
                discover = "Read getCapabilities and getRanges before selecting values.",
                gpuAliases = "Call the matching getAdapters method and use its MCP-local gpuId alias.",
                writes = "Validate with dryRun first. Documented NVIDIA numeric limits are freshly checked via GET before supported SETs; native compound, board, CPU and Radeon validation remains authoritative. A real SET also requires confirmHardwareWrite=true.",
                readback = "Read actual state after every write, error or timeout. A successful SET is not verified hardware; inspect readbackAssessment for explicit hardware sources versus unavailable fields, runtime intent and monitoring samples. Never retry a timed-out SET automatically."
            },
            warnings = HydraControlWarnings
        };
    }

    /// <summary>
    /// Runs one allowlisted control method. The method and parameters are checked before any state
    /// is read. Write dry-runs return a report and never dispatch, real writes need
    /// confirmHardwareWrite true, and reads accept only method and parameters. The host response
    /// must contain a boolean ok, and ok false becomes HydraControlCommandException.
    /// </summary>
    private object InvokeHydraControl(JsonElement arguments, string domain, bool write)
    {
        // This first check admits the write-only flags for every call; the read branch further
        // down narrows the set again.
        EnsureOnlyArguments(arguments, "method", "parameters", "dryRun", "confirmHardwareWrite");
        var requestedMethod = RequiredString(arguments, "method", 96);
        if (!arguments.TryGetProperty("parameters", out var parametersElement) ||
            parametersElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("parameters must be an object.");

        // The lookup takes method, domain and access together, and Validate checks the parameters
        // against the resulting definition before the dry-run or dispatch path is chosen.
        var definition = HydraControlApi.Get(requestedMethod, domain, write);
        HydraControlApi.Validate(definition, parametersElement);

        if (write)
        {
            // A dry run takes the report-only path below.
            var dryRun = OptionalBoolean(arguments, "dryRun", false);
            var hardwareConfirmed = OptionalBoolean(arguments, "confirmHardwareWrite", false);
            if (dryRun)
            {
                var state = _controls.GetClientState();
                // executable starts from client state alone: authorized writes, a compatible and
                // available host, and no update being installed.
                var executable = state.WritesAuthorized && state.McpHydraCompatible && state.HydraAvailable &&
                    state.Update.Phase != "installing";
                JsonElement? liveValidation = null;
                string? liveRangeCode = null;
                // Only this one GPU domain gets a live range preflight, and only when the host is
                // up, compatible and not updating. Every caught failure is kept as a code instead
                // of being thrown, so the dry-run still returns a report.
                if (domain == "nvidia" && state.HydraAvailable && state.McpHydraCompatible &&
                    state.Update.Phase != "installing")
                {
                    try
                    {
                        // The version is checked again against live telemetry right before the
                        // preflight, so a mismatch becomes liveRangeCode instead of a dispatched
                        // validation.
                        RequireCompatibleHydra();
                        liveValidation = _controls.ValidateHydraControl(requestedMethod, parametersElement.Clone());
                    }
                    catch (HydraControlPreflightException ex)
                    {
                        liveRangeCode = ex.Code;
                    }
                    catch (McpToolException ex)
                    {
                        liveRangeCode = ex.Code;
                    }
                    catch (HydraControlBusyException)
                    {
                        liveRangeCode = "hydra_control_busy";
                    }
                    catch (Exception ex) when (ex is IOException or TimeoutException or
                        UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException)
                    {
                        // Broad failures collapse to live_range_unavailable, which marks the
                        // dry-run invalid and not executable.
                        liveRangeCode = "live_range_unavailable";
                    }
                }
                // Any preflight failure forces executable to false even when every client
                // condition holds.
                executable &= liveRangeCode is null;
                // code reports the first failing reason in a fixed order: preflight,
                // authorization, update, compatibility, host availability, then a domain-specific
                // ready code. Example: an unauthorized client during an update install reports its
                // authorization code. The would* flags split executable between hardware and
                // monitoring by domain.
                return new
                {
                    dryRun = true,
                    writesAuthorized = state.WritesAuthorized,
                    writeAuthorizationCode = state.WriteAuthorizationCode,
                    valid = liveRangeCode is null,
                    parametersValid = true,
                    executable,
                    code = liveRangeCode ?? (!state.WritesAuthorized ? state.WriteAuthorizationCode
                        : state.Update.Phase == "installing" ? "update_in_progress"
                        : !state.McpHydraCompatible ? state.McpHydraCompatibilityCode
                        : !state.HydraAvailable ? "hydra_unavailable"
                        : domain == "monitoring" ? "ready_for_monitoring_validation" : "ready_for_hardware_validation"),
                    hardwareValidation = liveRangeCode is null ? liveValidation?.GetProperty("hardwareValidation").GetString() ?? "not_performed" : "rejected",
                    livePreflight = liveValidation,
                    method = requestedMethod,
                    parameters = parametersElement.Clone(),
                    wouldWriteHardware = executable && domain != "monitoring",
                    wouldChangeMonitoring = executable && domain == "monitoring",
                    requiresLiveRanges = HydraGpuWriteValidation.NeedsRanges(definition, parametersElement),
                    hardwareWriteDispatched = false,
                    requiresConfirmation = true,
                    confirmed = hardwareConfirmed,
                    warnings = domain == "monitoring"
                        ? new[] { "The interval is global to HYDRA. Diagnostics may raise it; persist=false avoids an immediate INI save, but a later general settings save can persist it." }
                        : HydraControlWarnings
                };
            }
            // A real write without explicit confirmation throws before dispatch; only the message
            // differs for the monitoring domain.
            if (!hardwareConfirmed)
                throw new ArgumentException(domain == "monitoring"
                    ? "confirmHardwareWrite must be true for a real HYDRA monitoring interval change."
                    : "confirmHardwareWrite must be true for a real HYDRA hardware write.");
        }
        else EnsureOnlyArguments(arguments, "method", "parameters");

        // The parameters are cloned so the provider receives an element independent of the request
        // document.
        var response = _controls.InvokeHydraControl(requestedMethod, parametersElement.Clone());
        // A missing ok, or one that is not a JSON boolean, is treated as an invalid reply, which
        // is distinct from a rejected command.
        if (!response.TryGetProperty("ok", out var ok) ||
            ok.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new InvalidDataException("HYDRA returned an invalid control result.");
        // A false ok carries the whole host response, cloned, so callers can report its code and
        // error text.
        if (!ok.GetBoolean()) throw new HydraControlCommandException(response.Clone());
        // Monitoring changes are reported as runtime state only; other domains are assessed by
        // HydraControlReadback.Describe, which is told whether this was a write.
        object readbackAssessment = domain == "monitoring"
            ? new
            {
                status = "monitoring_runtime_reported",
                writeVerified = false,
                note = "This response reports HYDRA's global runtime monitoring interval, not hardware confirmation or a guaranteed sensor cadence."
            }
            : HydraControlReadback.Describe(response, write);
        // readbackRequired is true only for real writes outside monitoring; reads and monitoring
        // changes never require one.
        return new
        {
            method = requestedMethod,
            response = response.Clone(),
            readbackRequired = write && domain != "monitoring",
            readbackAssessment,
            warnings = write
                ? domain == "monitoring"
                    ? new[] { "The interval is global to HYDRA. Diagnostics may raise it; persist=false avoids an immediate INI save, but a later general settings save can persist it." }
                    : HydraControlWarnings
                : Array.Empty<string>()
        };
    }

    /// <summary>
    /// Every current read passes through history, so each call records a frame whose SnapshotId
    /// later tools can reference.
    /// </summary>
    private McpSnapshotFrame ReadCurrentSnapshot() => _history.Record(_telemetry.Read());

    /// <summary>
    /// An omitted or empty snapshotId reads and records a new snapshot. A given ID must be exactly
    /// 24 hex characters; it is upper-cased before lookup, so lower-case IDs resolve. Malformed and
    /// expired IDs both yield a retryable snapshot_not_found.
    /// </summary>
    private McpSnapshotFrame ReadSnapshot(JsonElement arguments)
    {
        var snapshotId = OptionalString(arguments, "snapshotId", 24);
        if (string.IsNullOrEmpty(snapshotId)) return ReadCurrentSnapshot();
        if (snapshotId.Length != 24 || snapshotId.Any(character => !Uri.IsHexDigit(character)) ||
            !_history.TryGet(snapshotId.ToUpperInvariant(), out var frame))
            throw new McpToolException("snapshot_not_found",
                "The requested snapshot is no longer available.", retryable: true);
        return frame;
    }

    /// <summary>
    /// Only the enabled flag is accepted, and it must be a JSON boolean.
    /// </summary>
    private object SetStartWithWindows(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "enabled");
        return _controls.SetStartWithWindows(RequiredBoolean(arguments, "enabled"));
    }

    /// <summary>
    /// The length limit of 2048 is applied before trimming, so surrounding whitespace counts toward
    /// it.
    /// </summary>
    private object SetHydraAppPackFolder(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "path");
        return _controls.SetHydraAppPackFolder(RequiredString(arguments, "path", 2048));
    }
    private object GetWireViewStatus(JsonElement arguments)
    {
        RequireNoArguments(arguments);
        return _controls.GetWireViewState();
    }

    /// <summary>
    /// The port name must pass IsSafePortName and is upper-cased before binding, so com3 and COM3
    /// bind the same port.
    /// </summary>
    private object BindWireViewDevice(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "portName");
        var portName = RequiredString(arguments, "portName", 16);
        if (!WireViewDeviceLocator.IsSafePortName(portName))
            throw new ArgumentException("portName must identify a locally enumerated COM port.");
        return _controls.BindWireViewDevice(portName.ToUpperInvariant());
    }

    /// <summary>
    /// Upper-cases deviceId and expectedRevision before checking them, tests the action against the
    /// allowlist and the values through WireViewConfigurationEditor.Validate, and only then chooses
    /// between dry-run and write. A dry-run with bad values therefore fails with an argument error
    /// instead of returning a report.
    /// </summary>
    private object WriteWireViewConfiguration(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "deviceId", "expectedRevision", "action", "values", "dryRun");
        var deviceId = RequiredString(arguments, "deviceId", 15).ToUpperInvariant();
        var expectedRevision = RequiredString(arguments, "expectedRevision", 16).ToUpperInvariant();
        var action = RequiredString(arguments, "action", 48);
        if (!WireViewDeviceBinding.IsSafeDeviceId(deviceId)) throw new ArgumentException("deviceId is invalid.");
        // The revision must be exactly 16 hexadecimal characters after upper-casing;
        // OptionalString's limit only caps it at 16.
        if (expectedRevision.Length != 16 || expectedRevision.Any(character => !char.IsAsciiHexDigit(character)))
            throw new ArgumentException("expectedRevision is invalid.");
        if (!WireViewToolActions.Contains(action, StringComparer.Ordinal)) throw new ArgumentException("action is not supported.");

        // This call allows at most 5 finite numbers; an empty array passes it and is left to the
        // validation that follows.
        var values = RequiredNumberArray(arguments, "values", 5);
        WireViewConfigurationEditor.Validate(new WireViewWriteOperation(action, values));
        if (OptionalBoolean(arguments, "dryRun", false))
        {
            var wireView = _controls.GetWireViewState();
            var client = _controls.GetClientState();
            // The device is ready only when it is available and write-enabled and both the active
            // device ID and the current revision match exactly, so a stale revision makes the
            // dry-run invalid.
            var deviceReady = wireView.Available && wireView.WritesEnabled &&
                string.Equals(wireView.ActiveDeviceId, deviceId, StringComparison.Ordinal) &&
                string.Equals(wireView.Revision, expectedRevision, StringComparison.Ordinal);
            // executable adds client conditions to device readiness: authorization, compatibility,
            // device write availability and no update install.
            var executable = deviceReady && client.WritesAuthorized && client.McpHydraCompatible &&
                wireView.WritesAvailable && client.Update.Phase != "installing";
            // code reports device problems first, then client problems, each in a fixed order.
            // wouldPersistToNvm and wouldVerifyReadbackAndRollback simply repeat executable.
            return new
            {
                dryRun = true, writesAuthorized = client.WritesAuthorized,
                writeAuthorizationCode = client.WriteAuthorizationCode, valid = deviceReady, parametersValid = true,
                executable,
                code = !deviceReady
                    ? !wireView.Available ? wireView.Code : !wireView.WritesEnabled ? "writes_disabled" : "device_or_revision_mismatch"
                    : !client.WritesAuthorized ? client.WriteAuthorizationCode
                    : client.Update.Phase == "installing" ? "update_in_progress"
                    : !client.McpHydraCompatible ? client.McpHydraCompatibilityCode
                    : !wireView.WritesAvailable ? "write_unavailable" : "ready",
                deviceId, expectedRevision, action, values,
                wouldPersistToNvm = executable, wouldVerifyReadbackAndRollback = executable
            };
        }
        return _controls.WriteWireView(deviceId, expectedRevision, action, values);
    }

    private object GetCb23Status(JsonElement arguments) { RequireNoArguments(arguments); return _controls.GetCb23State(); }
    /// <summary>
    /// Accepts only an action and an optional dryRun. Dry-run is refused for stop and otherwise
    /// reports whether a start could run now; a real call passes the action straight to the
    /// provider.
    /// </summary>
    private object ControlCb23(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "action", "dryRun");
        var action = RequiredString(arguments, "action", 32);
        if (!Cb23Actions.IsSupported(action)) throw new ArgumentException("action is not supported.");
        if (OptionalBoolean(arguments, "dryRun", false))
        {
            if (action == "stop") throw new ArgumentException("dryRun is supported only for CB23 start actions.");
            var state = _controls.GetCb23State();
            // The benchmark counts as usable only when its process is not starting, running or
            // stopping.
            var available = state.Available && state.State is not ("starting" or "running" or "stopping");
            var client = _controls.GetClientState();
            // An active y-cruncher run blocks a start, but its state is read only when y-cruncher
            // control is built in.
            var benchmarkBusy = AgentBuild.YCruncherControlEnabled && IsBenchmarkBusy(_controls.GetYCruncherState().State);
            var executable = available && client.WritesAuthorized && client.McpHydraCompatible &&
                client.Update.Phase != "installing" && !benchmarkBusy;
            // code checks client conditions before benchmark ones, so an unauthorized client sees
            // its authorization code even while a run is busy.
            return new
            {
                dryRun = true, writesAuthorized = client.WritesAuthorized,
                writeAuthorizationCode = client.WriteAuthorizationCode, valid = available, parametersValid = true,
                executable,
                code = !client.WritesAuthorized ? client.WriteAuthorizationCode
                    : client.Update.Phase == "installing" ? "update_in_progress"
                    : !client.McpHydraCompatible ? client.McpHydraCompatibilityCode
                    : benchmarkBusy ? "benchmark_busy"
                    : !available ? (state.Available ? "busy" : state.Code ?? "unavailable") : "ready",
                action, wouldStart = executable, fixedArguments = true, ownedProcessOnly = true
            };
        }
        return _controls.ControlCb23(action);
    }

    /// <summary>
    /// Returns the parsed view from BuildYCruncherStatus, not the raw state.
    /// </summary>
    private object GetYCruncherStatus(JsonElement arguments) { RequireNoArguments(arguments); return BuildYCruncherStatus(_controls.GetYCruncherState()); }
    /// <summary>
    /// The action is read first because the allowed arguments depend on it: stop and renew take
    /// only a runId, start takes the full plan. A start is checked field by field and then as a
    /// whole by YCruncherTests.IsValid, before the dry-run or dispatch.
    /// </summary>
    private object ControlYCruncher(JsonElement arguments)
    {
        // A missing action throws here, and its 16-character limit is checked before the argument
        // names are.
        var action = RequiredString(arguments, "action", 16);
        if (action is "stop" or "renew")
        {
            EnsureOnlyArguments(arguments, "action", "runId");
            var runId = RequiredString(arguments, "runId", 32);
            // The runId must pass YCruncherTests.IsCommandId. This path has no dry-run, because
            // dryRun is not among its allowed arguments.
            if (!YCruncherTests.IsCommandId(runId)) throw new ArgumentException("runId is invalid.");
            return _controls.ControlYCruncher(action, runId);
        }
        if (action != "start") throw new ArgumentException("action is not supported.");
        EnsureOnlyArguments(arguments, "action", "tests", "coreIds", "smt", "memoryBytes", "secondsPerTest", "secondsTotal", "avxDisabledTests", "dryRun");
        // tests must be an array of 1 to 8 strings; the names themselves are not checked here.
        if (!arguments.TryGetProperty("tests", out var testsElement) || testsElement.ValueKind != JsonValueKind.Array ||
            testsElement.GetArrayLength() is < 1 or > 8 || testsElement.EnumerateArray().Any(item =>
                item.ValueKind != JsonValueKind.String))
            throw new ArgumentException("tests must contain 1 to 8 supported test names.");
        var rawCores = RequiredNumberArray(arguments, "coreIds", 1024);
        // Each core ID must be a whole number in 0..1023. value != Math.Truncate(value) rejects
        // fractions such as 2.5, which makes the later int cast exact.
        if (rawCores.Count == 0 || rawCores.Any(value => value is < 0 or > 1023 || value != Math.Truncate(value)))
            throw new ArgumentException("coreIds must contain physical core IDs from get_ycruncher_status.");
        // memoryBytes must be a JSON integer that fits Int64; its range is not checked here.
        if (!arguments.TryGetProperty("memoryBytes", out var memoryElement) ||
            memoryElement.ValueKind != JsonValueKind.Number || !memoryElement.TryGetInt64(out var memoryBytes))
            throw new ArgumentException("memoryBytes must be an integer.");
        string[]? avxDisabledTests = null;
        if (arguments.TryGetProperty("avxDisabledTests", out var avxElement))
        {
            // An explicit avxDisabledTests must be an array of at most 8 strings. Leaving it out
            // passes null, which is different from an empty array.
            if (avxElement.ValueKind != JsonValueKind.Array || avxElement.GetArrayLength() > 8 ||
                avxElement.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String))
                throw new ArgumentException("avxDisabledTests must be an array of selected test names.");
            avxDisabledTests = avxElement.EnumerateArray().Select(item => item.GetString()!).ToArray();
        }
        // secondsPerTest and secondsTotal fall back to -1 when omitted. -1 lies outside both
        // accepted ranges, so it only marks absence and is judged by IsValid.
        var settings = new YCruncherSettings(testsElement.EnumerateArray().Select(item => item.GetString()!).ToArray(),
            rawCores.Select(value => (int)value).ToArray(), RequiredBoolean(arguments, "smt"),
            memoryBytes, OptionalInteger(arguments, "secondsPerTest", -1, 5, 3600),
            OptionalInteger(arguments, "secondsTotal", -1, 0, 86400), avxDisabledTests);
        if (!YCruncherTests.IsValid(settings)) throw new ArgumentException("Invalid y-cruncher start settings.");
        // The dry-run compares the plan with live state: no run active, memory within
        // MaximumMemoryBytes, every core ID known to the status, and AVX settings supported.
        if (OptionalBoolean(arguments, "dryRun", false))
        {
            var state = _controls.GetYCruncherState();
            var validCores = state.Cores.Select(core => core.Id).ToHashSet();
            var staticPlanAvailable = state.Available &&
                state.State is not ("starting" or "running" or "stopping") &&
                settings.MemoryBytes <= state.MaximumMemoryBytes &&
                settings.CoreIds.All(validCores.Contains) &&
                YCruncherTests.SupportsSettings(settings, state.AvxCapabilities);
            var client = _controls.GetClientState();
            // An active CB23 run blocks a y-cruncher start; this state is read unconditionally.
            var benchmarkBusy = IsBenchmarkBusy(_controls.GetCb23State().State);
            var executable = staticPlanAvailable && client.WritesAuthorized && client.McpHydraCompatible &&
                client.Update.Phase != "installing" && !benchmarkBusy;
            // code lists client blockers first, then plan blockers in the order
            // staticPlanAvailable tests them, so the first failing reason is the one reported.
            // Example: memory above the limit together with an unknown core ID reports
            // memory_limit.
            return new
            {
                dryRun = true, writesAuthorized = client.WritesAuthorized,
                writeAuthorizationCode = client.WriteAuthorizationCode,
                valid = staticPlanAvailable, parametersValid = true, executable,
                code = !client.WritesAuthorized ? client.WriteAuthorizationCode
                    : client.Update.Phase == "installing" ? "update_in_progress"
                    : !client.McpHydraCompatible ? client.McpHydraCompatibilityCode
                    : benchmarkBusy ? "benchmark_busy"
                    : !staticPlanAvailable ? (!state.Available
                        ? (state.RunId is null ? state.Code : "unavailable")
                        : state.State is "starting" or "running" or "stopping" ? "busy"
                        : settings.MemoryBytes > state.MaximumMemoryBytes ? "memory_limit"
                        : !settings.CoreIds.All(validCores.Contains) ? "invalid_core"
                        : "invalid_avx_mode")
                    : "ready",
                settings, maximumMemoryBytes = state.MaximumMemoryBytes,
                leaseRequired = true, leaseTimeoutSeconds = 15, wouldStart = executable
            };
        }
        // A real start passes the validated settings without a runId.
        return _controls.ControlYCruncher(action, null, settings);
    }

    /// <summary>
    /// Shared busy test for both benchmark states; any other state string, including an unknown
    /// one, counts as idle.
    /// </summary>
    private static bool IsBenchmarkBusy(string state) => state is "starting" or "running" or "stopping";

    /// <summary>
    /// limit is 1..500 with default 100. Availability is reported next to the list so that an empty
    /// list can be told apart from an unavailable source.
    /// </summary>
    private object BuildLogList(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "limit");
        var limit = OptionalInteger(arguments, "limit", 100, 1, 500);
        var files = _logs.List(limit);
        return new { available = _logs.IsAvailable, count = files.Count, files };
    }

    /// <summary>
    /// Reads a bounded tail: 200 lines and 50000 characters by default, at most 2000 lines and
    /// 200000 characters. The content is sanitized before it is returned; the record copy keeps
    /// every other field of the log result.
    /// </summary>
    private object BuildLogTail(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "path", "tailLines", "maximumCharacters");
        var path = RequiredString(arguments, "path", Protocol.MaximumLogPathLength);
        var tailLines = OptionalInteger(arguments, "tailLines", 200, 1, 2000);
        var maximumCharacters = OptionalInteger(arguments, "maximumCharacters", 50000, 256, 200000);
        var result = _logs.Read(path, tailLines, maximumCharacters);
        return result with
        {
            Content = HydraLogSanitizer.Sanitize(result.Content)
        };
    }

    /// <summary>
    /// Host status for one frame. telemetryOnline is always true because a frame exists whenever
    /// this runs. Compatibility is computed from the frame's own version string, so a retained
    /// snapshot reports the version it was read with.
    /// </summary>
    private static object BuildStatus(McpSnapshotFrame frame, JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "snapshotId");
        var snapshot = frame.Snapshot;
        return new Dictionary<string, object?>
        {
            ["snapshotId"] = frame.SnapshotId,
            ["telemetryOnline"] = true,
            ["timestampUtc"] = snapshot.Sample.TimestampUtc,
            ["sourcePublicationUtc"] = snapshot.SourcePublicationUtc,
            ["sourceWriteCounter"] = snapshot.SourceWriteCounter,
            ["catalogSignature"] = snapshot.CatalogSignature,
            ["hydraVersion"] = snapshot.Catalog.Source.AppVersion,
            ["mcpHydraCompatible"] = McpHydraCompatibility.IsCompatible(true, snapshot.Catalog.Source.AppVersion),
            ["mcpHydraCompatibilityCode"] = McpHydraCompatibility.Code(true, snapshot.Catalog.Source.AppVersion),
            ["mcpRequiredHydraVersion"] = McpHydraCompatibility.RequiredVersion,
            ["cpuName"] = snapshot.Catalog.Source.CpuName,
            ["gpuName"] = snapshot.Catalog.Source.GpuName,
            ["pollingPeriodMs"] = snapshot.Catalog.Source.PollingPeriodMs,
            ["sensorCount"] = snapshot.Catalog.Sensors.Count,
            ["sensorsTruncated"] = snapshot.SensorsTruncated,
            ["hydraMetadata"] = HydraMetadata(snapshot.HydraMetadata),
            ["wireViewMetadata"] = WireViewMetadata(snapshot.WireViewMetadata),
            ["memory"] = MemoryMetadata(frame.Memory)
        };
    }

    /// <summary>
    /// Returns descriptors only, never readings, but still goes through Select. Only sensors with a
    /// reading in the frame are listed, and includeInvalid and includeStale still filter them.
    /// </summary>
    private static object BuildSensorList(McpSnapshotFrame frame, JsonElement arguments)
    {
        var snapshot = frame.Snapshot;
        var selection = Select(snapshot, arguments);
        var sensors = selection.Items.Select(item => new
        {
            item.Descriptor.Index,
            item.Descriptor.Id,
            item.Descriptor.Group,
            item.Descriptor.Name,
            item.Descriptor.Unit,
            item.Descriptor.Decimals,
            source = Source(item.Descriptor),
            accuracy = Accuracy(item.Descriptor)
        }).ToArray();
        return new
        {
            frame.SnapshotId,
            snapshot.CatalogSignature,
            totalSensorCount = snapshot.Catalog.Sensors.Count,
            snapshot.SensorsTruncated,
            totalMatched = selection.TotalMatched,
            selection.Offset,
            count = sensors.Length,
            sensors
        };
    }

    /// <summary>
    /// Same selection and paging as BuildSensorList, adding each reading through McpTelemetrySensor
    /// so that null values and ages stay explicit.
    /// </summary>
    private static object BuildTelemetry(McpSnapshotFrame frame, JsonElement arguments)
    {
        var snapshot = frame.Snapshot;
        var selection = Select(snapshot, arguments);
        var sensors = selection.Items.Select(item => new McpTelemetrySensor
        {
            Index = item.Descriptor.Index,
            Id = item.Descriptor.Id,
            Group = item.Descriptor.Group,
            Name = item.Descriptor.Name,
            Unit = item.Descriptor.Unit,
            Decimals = item.Descriptor.Decimals,
            Source = Source(item.Descriptor),
            Accuracy = Accuracy(item.Descriptor),
            Value = item.Reading.Value,
            Flags = item.Reading.Flags,
            Valid = item.Reading.Valid,
            Stale = item.Reading.Stale,
            AgeMs = item.Reading.AgeMs
        }).ToArray();
        return new Dictionary<string, object?>
        {
            ["snapshotId"] = frame.SnapshotId,
            ["timestampUtc"] = snapshot.Sample.TimestampUtc,
            ["sourcePublicationUtc"] = snapshot.SourcePublicationUtc,
            ["sourceWriteCounter"] = snapshot.SourceWriteCounter,
            ["catalogSignature"] = snapshot.CatalogSignature,
            ["source"] = snapshot.Catalog.Source,
            ["hydraMetadata"] = HydraMetadata(snapshot.HydraMetadata),
            ["wireViewMetadata"] = WireViewMetadata(snapshot.WireViewMetadata),
            ["memory"] = MemoryMetadata(frame.Memory),
            ["totalSensorCount"] = snapshot.Catalog.Sensors.Count,
            ["sensorsTruncated"] = snapshot.SensorsTruncated,
            ["totalMatched"] = selection.TotalMatched,
            ["offset"] = selection.Offset,
            ["count"] = sensors.Length,
            ["sensors"] = sensors
        };
    }

    private object BuildSystemHealth(JsonElement arguments)
    {
        // Arguments are checked before the frame is read, so an unknown argument never records a
        // snapshot.
        EnsureOnlyArguments(arguments, "snapshotId");
        // A given snapshotId selects a retained frame; otherwise a fresh one is recorded.
        // MergeSnapshot then puts the frame identity in front of the analysis.
        var frame = ReadSnapshot(arguments);
        return MergeSnapshot(frame, McpTelemetryAnalysis.BuildSystemHealth(frame));
    }

    private object BuildActiveLimits(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "snapshotId");
        var frame = ReadSnapshot(arguments);
        return MergeSnapshot(frame, McpTelemetryAnalysis.BuildActiveLimits(frame));
    }

    /// <summary>
    /// The y-cruncher state is optional input: it is read only when that feature is built in, and
    /// an InvalidOperationException leaves it null so core health is still returned.
    /// </summary>
    private object BuildCoreHealth(JsonElement arguments)
    {
        EnsureOnlyArguments(arguments, "snapshotId");
        var frame = ReadSnapshot(arguments);
        YCruncherStateMessage? yCruncher = null;
        if (AgentBuild.YCruncherControlEnabled)
        {
            try { yCruncher = _controls.GetYCruncherState(); }
            catch (InvalidOperationException)
            {
                // CB23/y-cruncher analysis remains available even if parsing one
                // process's bounded log/state fails.
            }
        }
        return MergeSnapshot(frame, McpTelemetryAnalysis.BuildCoreHealth(frame, yCruncher));
    }

    private object BuildSensorHistory(JsonElement arguments, CancellationToken cancellationToken)
    {
        EnsureOnlyArguments(arguments, "sensorIds", "seconds", "maxSamples", "includeStale");
        // Between 1 and 32 IDs. IDs that differ only in case collapse into one because StringSet
        // ignores case.
        var sensorIds = StringSet(arguments, "sensorIds", 32);
        if (sensorIds.Count == 0) throw new ArgumentException("sensorIds must contain 1 to 32 sensor IDs.");
        // The window is 10..900 s (default 300) and the sample cap 2..300 (default 300); both are
        // passed to ReadWindow.
        var seconds = OptionalInteger(arguments, "seconds", 300, 10, McpTelemetryHistory.MaximumHistorySeconds);
        var maximumSamples = OptionalInteger(arguments, "maxSamples", 300, 2, 300);
        var includeStale = OptionalBoolean(arguments, "includeStale", false);
        // The window ends at the timestamp of a freshly recorded snapshot and reaches the
        // requested number of seconds back from it.
        var current = ReadCurrentSnapshot();
        var frames = _history.ReadWindow(current.Sample.TimestampUtc.AddSeconds(-seconds), current.Sample.TimestampUtc,
            maximumSamples);
        // Descriptors come from the current catalog. For a sensor no longer in it, the loop falls
        // back to the first frame that still has it; with neither, name, group, unit and source
        // stay null.
        var descriptors = current.Catalog.Sensors.ToDictionary(static sensor => sensor.Id, StringComparer.OrdinalIgnoreCase);
        var results = new List<object>();
        // Each frame is reduced once to the requested sensors keyed by ID, so the loop below uses
        // dictionary lookups instead of rescanning frames for every sensor.
        var frameValues = frames.Select(frame =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Sensors(frame).Where(sensor => sensorIds.Contains(sensor.Descriptor.Id))
            .ToDictionary(static sensor => sensor.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
        }).ToArray();
        foreach (var sensorId in sensorIds.Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            descriptors.TryGetValue(sensorId, out var descriptor);
            var points = new List<object>(frames.Count);
            var values = new List<double>();
            var missing = 0;
            var staleSamples = 0;
            for (var frameIndex = 0; frameIndex < frames.Count; frameIndex++)
            {
                var frame = frames[frameIndex];
                frameValues[frameIndex].TryGetValue(sensorId, out var sensor);
                descriptor ??= sensor?.Descriptor;
                // A reading counts as a sample only when it is valid and has a value, and a stale
                // one counts only when includeStale is true. Example over three frames, two fresh
                // and one valid but stale, with includeStale false: samples 2, missingSamples 1,
                // staleSamples 1.
                var accepted = sensor?.Reading is { Valid: true, Value: not null } &&
                    (includeStale || sensor.Reading.Stale is false);
                if (accepted) values.Add(sensor!.Reading.Value!.Value);
                else missing++;
                // Stale readings are counted whether or not they were accepted, so staleSamples
                // can overlap with samples or with missingSamples.
                if (sensor?.Reading.Stale == true) staleSamples++;
                // Every frame yields a point, even without a reading, so points always has
                // frameCount entries and rejected values appear as null.
                points.Add(new
                {
                    frame.SnapshotId,
                    timestampUtc = frame.Sample.TimestampUtc,
                    value = accepted ? sensor!.Reading.Value : null,
                    valid = sensor?.Reading.Valid ?? false,
                    stale = sensor?.Reading.Stale ?? false,
                    ageMs = sensor?.Reading.AgeMs
                });
            }
            // The statistics use accepted values only; with none, minimum, maximum and average are
            // null rather than zero.
            results.Add(new
            {
                id = sensorId,
                name = descriptor?.Name,
                group = descriptor?.Group,
                unit = descriptor?.Unit,
                source = descriptor is null ? null : Source(descriptor),
                accuracy = descriptor is null ? null : Accuracy(descriptor),
                samples = values.Count,
                missingSamples = missing,
                staleSamples,
                minimum = values.Count == 0 ? default(double?) : values.Min(),
                maximum = values.Count == 0 ? default(double?) : values.Max(),
                average = values.Count == 0 ? default(double?) : values.Average(),
                points
            });
        }
        // fromUtc and throughUtc are null when the window holds no frames.
        return new
        {
            snapshotId = current.SnapshotId,
            current.Sample.TimestampUtc,
            requestedSeconds = seconds,
            frameCount = frames.Count,
            fromUtc = frames.FirstOrDefault()?.Sample.TimestampUtc,
            throughUtc = frames.LastOrDefault()?.Sample.TimestampUtc,
            includeStale,
            series = results
        };
    }

    private object CompareSnapshots(JsonElement arguments, CancellationToken cancellationToken)
    {
        EnsureOnlyArguments(arguments, "fromSnapshotId", "toSnapshotId", "sensorIds", "includeUnchanged",
            "minimumAbsoluteDelta");
        // Both IDs must name retained frames; unlike ReadSnapshot there is no fallback to the
        // current snapshot.
        var from = RequiredSnapshot(arguments, "fromSnapshotId");
        var to = RequiredSnapshot(arguments, "toSnapshotId");
        var sensorIds = StringSet(arguments, "sensorIds", 128);
        var includeUnchanged = OptionalBoolean(arguments, "includeUnchanged", false);
        // minimumAbsoluteDelta must be finite and at least 0; the default 0 keeps every changed
        // sensor.
        var minimumAbsoluteDelta = OptionalDouble(arguments, "minimumAbsoluteDelta", 0.0, 0.0, double.MaxValue);
        var before = Sensors(from).ToDictionary(static sensor => sensor.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
        var after = Sensors(to).ToDictionary(static sensor => sensor.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
        // Without sensorIds, every ID present in either frame is compared in ordinal order, so
        // sensors that appeared or vanished are included.
        var ids = sensorIds.Count > 0 ? sensorIds.Order(StringComparer.Ordinal) :
            before.Keys.Union(after.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal);
        var changes = new List<object>();
        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            before.TryGetValue(id, out var beforeValue);
            after.TryGetValue(id, out var afterValue);
            // An invalid reading counts as no value, so a reading that turns invalid shows up as a
            // change to null.
            var beforeNumber = beforeValue?.Reading.Valid == true ? beforeValue.Reading.Value : null;
            var afterNumber = afterValue?.Reading.Valid == true ? afterValue.Reading.Value : null;
            // delta is the later value minus the earlier one, and null whenever either side lacks
            // a valid value.
            var delta = beforeNumber is null || afterNumber is null ? default(double?) : afterNumber.Value - beforeNumber.Value;
            // A sensor counts as changed when its valid value or its flags differ; two missing
            // values compare as equal.
            var changed = beforeNumber != afterNumber || beforeValue?.Reading.Flags != afterValue?.Reading.Flags;
            // Unless includeUnchanged is set, only changed sensors pass, and those with a numeric
            // delta must also reach the threshold; null deltas always pass. Example with threshold
            // 0.5: 50 to 50.4 is dropped, 50 to 51 is kept, and 50 to no value is kept.
            if (!includeUnchanged && !(changed && (delta is null ||
                Math.Abs(delta.Value) >= minimumAbsoluteDelta))) continue;
            var descriptor = afterValue?.Descriptor ?? beforeValue?.Descriptor;
            // percentChange divides by the magnitude of the earlier value, so its sign follows the
            // delta; it is null for a zero start or a missing delta. Example: 40 to 50 gives 25,
            // and -10 to -5 gives 50.
            changes.Add(new
            {
                id,
                source = descriptor is null ? null : Source(descriptor),
                unit = descriptor?.Unit,
                accuracy = descriptor is null ? null : Accuracy(descriptor),
                fromValue = beforeNumber,
                toValue = afterNumber,
                delta,
                percentChange = delta is null || beforeNumber == 0 ? default(double?) :
                    delta.Value / Math.Abs(beforeNumber!.Value) * 100.0,
                fromFlags = beforeValue?.Reading.Flags,
                toFlags = afterValue?.Reading.Flags,
                changed
            });
        }
        // snapshotId names the to frame, so later reads can continue from it.
        return new
        {
            snapshotId = to.SnapshotId,
            fromSnapshotId = from.SnapshotId,
            toSnapshotId = to.SnapshotId,
            fromTimestampUtc = from.Sample.TimestampUtc,
            toTimestampUtc = to.Sample.TimestampUtc,
            count = changes.Count,
            changes
        };
    }
    private object BuildChanges(JsonElement arguments)
    {
        // The current snapshot is recorded before the cursor is checked, and its ID is returned as
        // nextCursor, so each call advances the cursor to a newly recorded frame.
        var current = ReadCurrentSnapshot();
        var cursor = OptionalString(arguments, "cursor", 24);
        McpSnapshotFrame? previous = null;
        if (!string.IsNullOrEmpty(cursor))
        {
            // A malformed or expired cursor is retryable; calling without a cursor returns a new
            // baseline.
            if (cursor.Length != 24 || cursor.Any(character => !Uri.IsHexDigit(character)) ||
                !_history.TryGet(cursor.ToUpperInvariant(), out previous))
                throw new McpToolException("cursor_expired",
                    "The change cursor is no longer available.", retryable: true);
        }
        // Select receives cursor as an extra allowed argument. The same filters and paging shape
        // both frames, so the previous frame is selected on the same terms.
        var currentSelection = Select(current.Snapshot, arguments, "cursor");
        var currentSensors = currentSelection.Items.ToDictionary(
            static item => item.Descriptor.Id, StringComparer.Ordinal);
        var previousSelection = previous is null ? null : Select(previous.Snapshot, arguments, "cursor");
        // For value comparison the previous frame is looked up unfiltered, so a sensor that
        // existed before but fell outside the previous selection is reported as updated, not
        // added.
        var previousSensors = previous is null
            ? new Dictionary<string, McpTelemetryAnalysis.SensorValue>(StringComparer.Ordinal)
            : Sensors(previous).ToDictionary(static sensor => sensor.Descriptor.Id, StringComparer.Ordinal);

        var changes = new List<object>();
        // With no cursor, every selected sensor is returned as baseline; otherwise only new
        // sensors and those whose value or flags differ are returned.
        changes.AddRange(currentSelection.Items.Where(item =>
        {
            if (previous is null || !previousSensors.TryGetValue(item.Descriptor.Id, out var earlier))
                return true;
            return earlier.Reading.Value != item.Reading.Value || earlier.Reading.Flags != item.Reading.Flags;
        }).Select(item =>
        {
            previousSensors.TryGetValue(item.Descriptor.Id, out var earlier);
            var reason = previous is null ? "baseline" : earlier is null ? "added" : "updated";
            return new
            {
                item.Descriptor.Id,
                source = Source(item.Descriptor),
                item.Descriptor.Unit,
                accuracy = Accuracy(item.Descriptor),
                previousValue = earlier?.Reading.Value,
                value = item.Reading.Value,
                previousFlags = earlier?.Reading.Flags,
                flags = item.Reading.Flags,
                item.Reading.Valid,
                item.Reading.Stale,
                item.Reading.AgeMs,
                change = reason
            };
        }));
        // Removed entries are sensors in the previous selection but not in the current one.
        // Because both selections are filtered and paged, a sensor that became invalid while
        // includeInvalid is false, or moved to another page, is also reported as removed.
        if (previousSelection is not null)
        {
            // The null value, flags and ageMs are serialized JSON nulls, so those keys are written
            // even when the options leave out null properties, matching the shape of the other
            // entries.
            changes.AddRange(previousSelection.Items
                .Where(item => !currentSensors.ContainsKey(item.Descriptor.Id))
                .Select(item => new
                {
                    item.Descriptor.Id,
                    source = Source(item.Descriptor),
                    item.Descriptor.Unit,
                    accuracy = Accuracy(item.Descriptor),
                    previousValue = item.Reading.Value,
                    value = JsonSerializer.SerializeToElement<double?>(null, Protocol.Json),
                    previousFlags = item.Reading.Flags,
                    flags = JsonSerializer.SerializeToElement<int?>(null, Protocol.Json),
                    valid = false,
                    stale = false,
                    ageMs = JsonSerializer.SerializeToElement<long?>(null, Protocol.Json),
                    change = "removed"
                }));
        }

        // cursor echoes the input, which is an empty string rather than null when none was given;
        // baseline is true exactly in that case.
        return new
        {
            snapshotId = current.SnapshotId,
            cursor,
            nextCursor = current.SnapshotId,
            baseline = previous is null,
            current.Sample.TimestampUtc,
            totalMatched = currentSelection.TotalMatched,
            count = changes.Count,
            changes = changes.ToArray()
        };
    }

    private object BuildBenchmarkAnalysis(JsonElement arguments, CancellationToken cancellationToken)
    {
        EnsureOnlyArguments(arguments, "kind", "runId", "sensorIds", "maxSamples");
        var kind = OptionalString(arguments, "kind", 16);
        if (string.IsNullOrEmpty(kind)) kind = "auto";
        if (kind is not ("auto" or "cb23" or "ycruncher"))
            throw new ArgumentException("kind must be auto, cb23 or ycruncher.");
        string? requestedRunId = OptionalString(arguments, "runId", 64);
        if (string.IsNullOrEmpty(requestedRunId)) requestedRunId = null;
        // The sample cap is 2..900 with default 600.
        var maximumSamples = OptionalInteger(arguments, "maxSamples", 600, 2, McpTelemetryHistory.MaximumFrames);

        // The CB23 state is always read. The y-cruncher state is read only with that feature built
        // in, and a parse failure there leaves it null.
        var cb23 = _controls.GetCb23State();
        YCruncherStateMessage? yCruncher = null;
        if (AgentBuild.YCruncherControlEnabled)
        {
            try { yCruncher = _controls.GetYCruncherState(); }
            catch (InvalidOperationException)
            {
                // The available CB23 run can still be analyzed independently.
            }
        }
        // Asking for y-cruncher explicitly without its state is reported as a feature error, not
        // as a missing run.
        if (kind is "ycruncher" && yCruncher is null)
            throw new McpToolException("feature_unavailable",
                "y-cruncher analysis is unavailable in this client.");
        // kind ycruncher always selects it. auto with a runId selects y-cruncher only when that
        // runId equals its current one, and auto without a runId only when it started later than
        // CB23 or CB23 never started. Everything else, including kind cb23, uses CB23.
        var selectsYCruncher = kind is "ycruncher" || (kind is "auto" &&
            (requestedRunId is null
                ? yCruncher?.StartedUtc is not null &&
                    (cb23.StartedUtc is null || yCruncher.StartedUtc > cb23.StartedUtc)
                : string.Equals(yCruncher?.RunId, requestedRunId, StringComparison.Ordinal)));
        var actualRunId = selectsYCruncher ? yCruncher?.RunId : cb23.RunId;
        var actualStartedUtc = selectsYCruncher ? yCruncher?.StartedUtc : cb23.StartedUtc;
        var actualCompletedUtc = selectsYCruncher ? yCruncher?.CompletedUtc : cb23.CompletedUtc;
        // The chosen run needs an ID and a start time, and a requested runId must equal the chosen
        // run's ID, so the runId of an earlier, replaced run is reported as not found.
        if (actualRunId is null || actualStartedUtc is null ||
            (requestedRunId is not null && !string.Equals(requestedRunId, actualRunId, StringComparison.Ordinal)))
            throw new McpToolException("benchmark_run_not_found",
                "The requested benchmark run is not available in the current client state.");

        var current = ReadCurrentSnapshot();
        // A run still in progress has no completion time, so its window ends at the freshly
        // recorded snapshot.
        var end = actualCompletedUtc ?? current.Sample.TimestampUtc;
        var frames = _history.ReadWindow(actualStartedUtc.Value, end, maximumSamples);
        var sensorIds = StringSet(arguments, "sensorIds", 128);
        // Without sensorIds the default list is used, which already contains only sensors present
        // in the current catalog.
        if (sensorIds.Count == 0)
            foreach (var defaultId in DefaultBenchmarkSensorIds(current)) sensorIds.Add(defaultId);
        // complete is true when the retained frames reach within 2 seconds of both ends of the
        // run. Example: for a run from t=0 to t=60 s, frames from t=1.5 s to t=59 s are complete,
        // while a first frame at t=3 s is not.
        return new
        {
            snapshotId = current.SnapshotId,
            kind = selectsYCruncher ? "ycruncher" : "cb23",
            runId = actualRunId,
            state = selectsYCruncher ? yCruncher!.State : cb23.State,
            startedUtc = actualStartedUtc,
            completedUtc = actualCompletedUtc,
            telemetryCoverage = new
            {
                frameCount = frames.Count,
                fromUtc = frames.FirstOrDefault()?.Sample.TimestampUtc,
                throughUtc = frames.LastOrDefault()?.Sample.TimestampUtc,
                complete = frames.Count > 0 && frames[0].Sample.TimestampUtc <= actualStartedUtc.Value.AddSeconds(2) &&
                    frames[^1].Sample.TimestampUtc >= end.AddSeconds(-2),
                retentionSeconds = McpTelemetryHistory.MaximumHistorySeconds
            },
            telemetry = McpTelemetryAnalysis.Aggregate(frames, sensorIds, cancellationToken),
            coreHealth = McpTelemetryAnalysis.BuildCoreHealth(current,
                selectsYCruncher ? yCruncher : null),
            result = selectsYCruncher ? BuildYCruncherStatus(yCruncher!) : cb23,
            correlationPrecision = "benchmark_run_window"
        };
    }

    private object SearchLogs(JsonElement arguments, CancellationToken cancellationToken)
    {
        EnsureOnlyArguments(arguments, "query", "sources", "caseSensitive", "maxMatches", "hydraFileLimit",
            "tailLines", "afterUtc", "beforeUtc");
        // query is 1..128 characters after trimming, and matching is a plain substring test, not a
        // pattern.
        var query = RequiredString(arguments, "query", 128);
        var sources = StringSet(arguments, "sources", 3);
        // An empty sources array means all three. The set ignores case, so an entry such as Hydra
        // is stored but then fails the exact-name check below.
        if (sources.Count == 0) sources.UnionWith(["hydra", "cb23", "ycruncher"]);
        if (sources.Any(source => source is not ("hydra" or "cb23" or "ycruncher")))
            throw new ArgumentException("sources may contain only hydra, cb23 or ycruncher.");
        var comparison = OptionalBoolean(arguments, "caseSensitive", false)
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        var maximumMatches = OptionalInteger(arguments, "maxMatches", 100, 1, 500);
        var hydraFileLimit = OptionalInteger(arguments, "hydraFileLimit", 50, 1, 100);
        var tailLines = OptionalInteger(arguments, "tailLines", 2000, 1, 2000);
        var afterUtc = OptionalDateTimeOffset(arguments, "afterUtc");
        var beforeUtc = OptionalDateTimeOffset(arguments, "beforeUtc");
        // Both bounds are optional and inclusive; a reversed pair is rejected.
        if (afterUtc.HasValue && beforeUtc.HasValue && afterUtc > beforeUtc)
            throw new ArgumentException("afterUtc must not be later than beforeUtc.");

        var matches = new List<object>();
        // Adds matching lines from one source until maxMatches is reached. A source whose
        // timestamp lies outside the bounds is skipped as a whole, while a null timestamp is never
        // filtered. Line numbers start at 1 and count within the lines passed in, which for host
        // logs is the tail that was read, not the whole file.
        void AddMatches(string source, string? path, IReadOnlyList<string> lines, DateTimeOffset? timestamp)
        {
            if (timestamp is not null && ((afterUtc is not null && timestamp < afterUtc) ||
                (beforeUtc is not null && timestamp > beforeUtc))) return;
            for (var index = 0; index < lines.Count && matches.Count < maximumMatches; index++)
            {
                if (!lines[index].Contains(query, comparison)) continue;
                matches.Add(new
                {
                    source,
                    path,
                    line = index + 1,
                    timestampUtc = timestamp,
                    text = lines[index]
                });
            }
        }
        if (sources.Contains("hydra"))
        {
            // Host files are taken in the order List returns them, up to hydraFileLimit, and
            // filtered by their last write time before they are read.
            foreach (var file in _logs.List(hydraFileLimit))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (matches.Count >= maximumMatches) break;
                if (afterUtc.HasValue && file.LastWriteUtc < afterUtc) continue;
                if (beforeUtc.HasValue && file.LastWriteUtc > beforeUtc) continue;
                // Each file read is capped at tailLines lines and 200000 characters. Content is
                // sanitized before matching, and CRLF is normalized so that split lines carry no
                // trailing carriage return.
                var result = _logs.Read(file.Path, tailLines, 200000);
                AddMatches("hydra", file.Path,
                    HydraLogSanitizer.Sanitize(result.Content).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'),
                    file.LastWriteUtc);
            }
        }
        if (sources.Contains("cb23") && matches.Count < maximumMatches)
        {
            var state = _controls.GetCb23State();
            AddMatches("cb23", null, state.LogLines, state.CompletedUtc ?? state.StartedUtc);
        }
        // y-cruncher lines are searched only when that feature is built in; otherwise the source
        // is accepted but adds nothing.
        if (sources.Contains("ycruncher") && matches.Count < maximumMatches && AgentBuild.YCruncherControlEnabled)
        {
            var state = _controls.GetYCruncherState();
            AddMatches("ycruncher", null, state.LogLines, state.CompletedUtc ?? state.StartedUtc);
        }
        // truncated is true whenever the cap was reached, including when the last allowed match
        // was also the last one available.
        return new
        {
            query,
            sources = sources.Order(StringComparer.Ordinal).ToArray(),
            count = matches.Count,
            truncated = matches.Count == maximumMatches,
            timestampPrecision = "HYDRA file modification time; benchmark run time for benchmark log lines",
            matches
        };
    }

    /// <summary>
    /// Copies the state fields and derives testResults and errors by parsing each log line. A line
    /// that matches the result pattern and scales without overflow becomes a pass entry. Other
    /// lines are tested for the two computation-error forms, and anything else adds nothing.
    /// </summary>
    private static object BuildYCruncherStatus(YCruncherStateMessage state)
    {
        var testResults = new List<object>();
        var errors = new List<object>();
        foreach (var line in state.LogLines)
        {
            var result = YCruncherResultPattern.Match(line);
            // The coefficient allows digits and one decimal point but no sign or exponent, and the
            // exponent must be 0..28. Example: a BKT line reading 1.25 * 10^6 bits / sec gives
            // coefficient 1.25, exponent 6 and perSecond 1250000.
            if (result.Success &&
                decimal.TryParse(result.Groups["value"].Value, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var coefficient) &&
                int.TryParse(result.Groups["exponent"].Value, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var exponent) && exponent is >= 0 and <= 28 &&
                TryScaleDecimal(coefficient, exponent, out var perSecond))
                testResults.Add(new
                {
                    test = result.Groups["test"].Value,
                    status = "pass",
                    coefficient,
                    exponent,
                    unit = result.Groups["unit"].Value,
                    perSecond,
                    display = line
                });
            else
            {
                var error = YCruncherCoreErrorPattern.Match(line);
                // A core-specific error records its logical core number, while the bare
                // COMPUTATION ERROR line records a null core.
                if (error.Success && int.TryParse(error.Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var core))
                    errors.Add(new { code = "computation_error", logicalCore = core, display = line });
                else if (string.Equals(line, "COMPUTATION ERROR", StringComparison.Ordinal))
                    errors.Add(new { code = "computation_error", logicalCore = default(int?), display = line });
            }
        }
        return new Dictionary<string, object?>
        {
            ["type"] = state.Type,
            ["protocol"] = state.Protocol,
            ["available"] = state.Available,
            ["state"] = state.State,
            ["code"] = state.Code,
            ["sequence"] = state.Sequence,
            ["runId"] = state.RunId,
            ["startedUtc"] = state.StartedUtc,
            ["completedUtc"] = state.CompletedUtc,
            ["currentTest"] = state.CurrentTest,
            ["iterations"] = state.Iterations,
            ["errorDetected"] = state.ErrorDetected,
            ["settings"] = state.Settings,
            ["cores"] = state.Cores,
            ["totalMemoryBytes"] = state.TotalMemoryBytes,
            ["maximumMemoryBytes"] = state.MaximumMemoryBytes,
            ["logLines"] = state.LogLines,
            ["avxCapabilities"] = state.AvxCapabilities,
            ["testResults"] = testResults,
            ["errors"] = errors
        };
    }

    /// <summary>
    /// Multiplies by 10 exponent times. Decimal arithmetic throws OverflowException beyond its
    /// range, which becomes false here. Example: 2.5 with exponent 3 yields 2500, while 1000 with
    /// exponent 28 exceeds the decimal maximum of about 7.9e28 and fails.
    /// </summary>
    private static bool TryScaleDecimal(decimal coefficient, int exponent, out decimal result)
    {
        try
        {
            result = coefficient;
            for (var index = 0; index < exponent; index++) result *= 10;
            return true;
        }
        catch (OverflowException)
        {
            result = default;
            return false;
        }
    }

    /// <summary>
    /// A snapshot without host metadata yields null here rather than an empty object.
    /// </summary>
    private static object? HydraMetadata(HydraSnapshotMetadata? metadata)
    {
        if (metadata is null) return null;
        return new Dictionary<string, object?>
        {
            ["source"] = metadata.Source,
            ["allGpus"] = metadata.AllGpus,
            ["declaredSensorCount"] = metadata.DeclaredSensorCount,
            ["actualSensorCount"] = metadata.ActualSensorCount,
            ["gpus"] = metadata.Gpus,
            ["state"] = metadata.State
        };
    }

    /// <summary>
    /// Same null rule as HydraMetadata; lists the device identity and which configuration,
    /// statistics and calibration data are available.
    /// </summary>
    private static object? WireViewMetadata(WireViewSnapshotMetadata? metadata)
    {
        if (metadata is null) return null;
        return new Dictionary<string, object?>
        {
            ["portName"] = metadata.PortName, ["capturedUtc"] = metadata.CapturedUtc,
            ["firmwareVersion"] = metadata.FirmwareVersion, ["vendorId"] = metadata.VendorId,
            ["productId"] = metadata.ProductId, ["productName"] = metadata.ProductName, ["buildInfo"] = metadata.BuildInfo,
            ["configurationAvailable"] = metadata.ConfigurationAvailable,
            ["configurationStale"] = metadata.ConfigurationStale,
            ["statisticsAvailable"] = metadata.StatisticsAvailable,
            ["volatileCalibrationAvailable"] = metadata.VolatileCalibrationAvailable,
            ["storedCalibrationAvailable"] = metadata.StoredCalibrationAvailable,
            ["factoryCalibrationAvailable"] = metadata.FactoryCalibrationAvailable
        };
    }

    /// <summary>
    /// Memory totals are optional in a frame; null when the frame has none.
    /// </summary>
    private static object? MemoryMetadata(McpMemorySnapshot? memory)
        => memory is null ? null : new
        {
            memory.TotalPhysicalBytes,
            memory.AvailablePhysicalBytes,
            memory.AvailableCommitBytes
        };

    /// <summary>
    /// Central sensor filter for the list, telemetry and change tools. It joins catalog descriptors
    /// to readings by Index, drops descriptors without a reading, applies the group, ID, validity,
    /// staleness and text filters, hands the result to SensorOrdering.Apply with group, name and ID
    /// keys, and then pages. Example: 120 matches with offset 100 and limit 50 give 20 items and
    /// TotalMatched 120; an offset past the end yields no items.
    /// </summary>
    private static SensorSelection Select(NormalizedSnapshot snapshot, JsonElement arguments, params string[] extraArguments)
    {
        // extraArguments lets a caller admit more argument names, as BuildChanges does for cursor.
        EnsureOnlyArguments(arguments, ["snapshotId", "query", "groups", "sensorIds", "includeInvalid",
            "includeStale", "offset", "limit", .. extraArguments]);
        var query = OptionalString(arguments, "query", 128);
        var groups = StringSet(arguments, "groups", 32);
        var sensorIds = StringSet(arguments, "sensorIds", MaximumSelectedSensors);
        // Both quality filters default to including everything, so an unfiltered call also returns
        // invalid and stale sensors.
        var includeInvalid = OptionalBoolean(arguments, "includeInvalid", true);
        var includeStale = OptionalBoolean(arguments, "includeStale", true);
        var offset = OptionalInteger(arguments, "offset", 0, 0, MaximumSelectedSensors);
        var limit = OptionalInteger(arguments, "limit", MaximumSelectedSensors, 1, MaximumSelectedSensors);
        // Readings are keyed by Index; duplicate indexes within one sample make ToDictionary
        // throw.
        var readings = snapshot.Sample.Readings.ToDictionary(static reading => reading.Index);
        // groups and sensorIds match case-insensitively through the StringSet comparer, and query
        // matches case-insensitively as a substring of ID, name or group.
        var items = SensorOrdering.Apply(snapshot.Catalog.Sensors
            .Where(descriptor => readings.ContainsKey(descriptor.Index))
            .Select(descriptor => new SensorItem(descriptor, readings[descriptor.Index]))
            .Where(item => groups.Count == 0 || groups.Contains(item.Descriptor.Group))
            .Where(item => sensorIds.Count == 0 || sensorIds.Contains(item.Descriptor.Id))
            .Where(item => includeInvalid || item.Reading.Valid)
            .Where(item => includeStale || !item.Reading.Stale)
            .Where(item => string.IsNullOrEmpty(query) ||
                   item.Descriptor.Id.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Descriptor.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Descriptor.Group.Contains(query, StringComparison.OrdinalIgnoreCase)),
            static item => item.Descriptor.Group,
            static item => item.Descriptor.Name,
            static item => item.Descriptor.Id)
            .ToArray();
        return new SensorSelection(items.Skip(offset).Take(limit).ToArray(), items.Length, offset);
    }

    /// <summary>
    /// Strict form of ReadSnapshot: the ID is required, upper-cased, checked for 24 hex characters
    /// and looked up. The error names the argument, so the client knows which of the two IDs
    /// expired.
    /// </summary>
    private McpSnapshotFrame RequiredSnapshot(JsonElement arguments, string name)
    {
        var snapshotId = RequiredString(arguments, name, 24).ToUpperInvariant();
        if (snapshotId.Length != 24 || snapshotId.Any(character => !Uri.IsHexDigit(character)) ||
            !_history.TryGet(snapshotId, out var frame))
            throw new McpToolException("snapshot_not_found",
                name + " is no longer available.", retryable: true);
        return frame;
    }

    /// <summary>
    /// Builds a flat object: the frame identity fields first, then every top-level property of the
    /// serialized analysis. An analysis property with the same name replaces the frame's value.
    /// </summary>
    private static object MergeSnapshot(McpSnapshotFrame frame, object value)
    {
        var element = JsonSerializer.SerializeToElement(value, Protocol.Json);
        var result = new Dictionary<string, object?>
        {
            ["snapshotId"] = frame.SnapshotId,
            ["timestampUtc"] = frame.Sample.TimestampUtc,
            ["sourcePublicationUtc"] = frame.SourcePublicationUtc,
            ["sourceWriteCounter"] = frame.SourceWriteCounter,
            ["catalogSignature"] = frame.CatalogSignature
        };
        foreach (var property in element.EnumerateObject()) result[property.Name] = property.Value.Clone();
        return result;
    }

    /// <summary>
    /// Fixed CPU, first-GPU and power-monitor IDs, plus every catalog ID that starts with cpu.core
    /// and ends in .temp, .eff_clock, .power or .c0. Only IDs present in the frame's catalog are
    /// returned, sorted ordinally, so absent hardware never shows up as an empty series.
    /// </summary>
    private static IReadOnlyList<string> DefaultBenchmarkSensorIds(McpSnapshotFrame frame)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal)
        {
            "cpu.thm", "cpu.tctl_tdie", "cpu.die_average", "cpu.thm_limit",
            "cpu.usage", "cpu.ppt", "cpu.ppt_limit", "cpu.tdc", "cpu.tdc_limit",
            "cpu.edc", "cpu.edc_limit", "cpu.fit",
            "gpu.0.temp", "gpu.0.hotspot", "gpu.0.mem_temp", "gpu.0.mem_temp_max",
            "gpu.0.usage", "gpu.0.power", "gpu.0.board_power", "gpu.0.core_power",
            "gpu.0.vram_power", "gpu.0.max_power_limit", "gpu.0.perf_limit_reasons",
            "wireview.total.power", "wireview.total.current", "wireview.temperature.input",
            "wireview.temperature.output"
        };
        foreach (var descriptor in frame.Catalog.Sensors)
        {
            if (!descriptor.Id.StartsWith("cpu.core", StringComparison.Ordinal)) continue;
            if (descriptor.Id.EndsWith(".temp", StringComparison.Ordinal) ||
                descriptor.Id.EndsWith(".eff_clock", StringComparison.Ordinal) ||
                descriptor.Id.EndsWith(".power", StringComparison.Ordinal) ||
                descriptor.Id.EndsWith(".c0", StringComparison.Ordinal))
                ids.Add(descriptor.Id);
        }
        return ids.Where(id => frame.Catalog.Sensors.Any(sensor => sensor.Id == id))
            .Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A missing arguments element or property gives an empty string, never null. The length limit
    /// applies before trimming, so surrounding spaces count toward it. A non-string value, JSON
    /// null included, throws. TryGetProperty throws InvalidOperationException when arguments is
    /// neither Undefined nor an object.
    /// </summary>
    private static string OptionalString(JsonElement arguments, string name, int maximumLength)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element)) return string.Empty;
        if (element.ValueKind != JsonValueKind.String)
            throw new ArgumentException(name + " must be a string.");
        var value = element.GetString() ?? string.Empty;
        if (value.Length > maximumLength) throw new ArgumentException(name + " is too long.");
        return value.Trim();
    }

    /// <summary>
    /// An absent, empty or whitespace-only value is rejected as required.
    /// </summary>
    private static string RequiredString(JsonElement arguments, string name, int maximumLength)
    {
        var value = OptionalString(arguments, name, maximumLength);
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name + " is required.");
        return value;
    }

    /// <summary>
    /// Returns an empty set when the property is missing. The count limit applies to the raw array
    /// before case-insensitive duplicates collapse. Items must be non-blank strings of at most 160
    /// characters and are kept untrimmed. Example: ["CPU.THM","cpu.thm"] passes a limit of 2 and
    /// yields one entry.
    /// </summary>
    private static HashSet<string> StringSet(JsonElement arguments, string name, int maximumCount)
    {
        HashSet<string> values = new(StringComparer.OrdinalIgnoreCase);
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element)) return values;
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > maximumCount)
            throw new ArgumentException($"{name} must be an array with at most {maximumCount} entries.");
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()) ||
                item.GetString()!.Length > 160)
                throw new ArgumentException(name + " contains an invalid value.");
            values.Add(item.GetString()!);
        }
        return values;
    }

    /// <summary>
    /// Only the literals true and false are accepted; a string or number throws instead of falling
    /// back.
    /// </summary>
    private static bool OptionalBoolean(JsonElement arguments, string name, bool fallback)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element)) return fallback;
        if (element.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new ArgumentException(name + " must be a boolean.");
        return element.GetBoolean();
    }

    /// <summary>
    /// A missing value and a non-boolean one fail with the same message.
    /// </summary>
    private static bool RequiredBoolean(JsonElement arguments, string name)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element) ||
            element.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new ArgumentException(name + " must be a boolean.");
        return element.GetBoolean();
    }

    /// <summary>
    /// The array itself is required but may be empty. Each element must be a JSON number readable
    /// as a finite double, so an overflowing value such as 1e400 is rejected.
    /// </summary>
    private static IReadOnlyList<double> RequiredNumberArray(JsonElement arguments, string name, int maximumCount)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array ||
            element.GetArrayLength() > maximumCount)
            throw new ArgumentException($"{name} must be an array with at most {maximumCount} entries.");
        var values = new List<double>(element.GetArrayLength());
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var number) ||
                !double.IsFinite(number))
                throw new ArgumentException(name + " contains an invalid value.");
            values.Add(number);
        }
        return values;
    }

    /// <summary>
    /// EnsureOnlyArguments with an empty allowlist, so any property fails.
    /// </summary>
    private static void RequireNoArguments(JsonElement arguments) => EnsureOnlyArguments(arguments);

    /// <summary>
    /// Undefined arguments pass. Otherwise every property name must be in the ordinal,
    /// case-sensitive allowlist, and the first unknown name is reported; values are not checked
    /// here.
    /// </summary>
    private static void EnsureOnlyArguments(JsonElement arguments, params string[] allowed)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined) return;
        var permitted = allowed.ToHashSet(StringComparer.Ordinal);
        foreach (var property in arguments.EnumerateObject())
            if (!permitted.Contains(property.Name))
                throw new ArgumentException("Unknown argument: " + property.Name + ".");
    }

    /// <summary>
    /// A missing property returns fallback without range checking, which is how ControlYCruncher
    /// gets its -1 markers. A present value must be a JSON number that fits Int32 and lies in the
    /// inclusive range, so 1.5 fails.
    /// </summary>
    private static int OptionalInteger(JsonElement arguments, string name, int fallback, int minimum, int maximum)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element)) return fallback;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var value) ||
            value < minimum || value > maximum)
            throw new ArgumentException($"{name} must be an integer between {minimum} and {maximum}.");
        return value;
    }

    /// <summary>
    /// Inclusive range; non-numbers and non-finite values fail, and the fallback is returned
    /// unchecked.
    /// </summary>
    private static double OptionalDouble(JsonElement arguments, string name, double fallback, double minimum, double maximum)
    {
        if (arguments.ValueKind == JsonValueKind.Undefined ||
            !arguments.TryGetProperty(name, out var element)) return fallback;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out var value) ||
            !double.IsFinite(value) || value < minimum || value > maximum)
            throw new ArgumentException($"{name} must be a number between {minimum} and {maximum}.");
        return value;
    }

    /// <summary>
    /// Empty or missing text returns null. Text without an offset is read as UTC, and text with an
    /// offset is converted to UTC, so a +02:00 time moves two hours earlier. TryParse with the
    /// invariant culture also accepts other formats it recognizes.
    /// </summary>
    private static DateTimeOffset? OptionalDateTimeOffset(JsonElement arguments, string name)
    {
        var text = OptionalString(arguments, name, 64);
        if (string.IsNullOrEmpty(text)) return null;
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value))
            throw new ArgumentException(name + " must be an ISO-8601 timestamp.");
        return value;
    }

    /// <summary>
    /// Adds schemaVersion and snapshotId, serializes once for the text content, and marks the
    /// result as an error only when the top-level success property is false. The text content and
    /// the structured content describe the same object.
    /// </summary>
    private static object ToolResult(object structuredContent)
    {
        structuredContent = AddContractMetadata(structuredContent);
        var text = JsonSerializer.Serialize(structuredContent, Protocol.Json);
        using var json = JsonDocument.Parse(text);
        var isError = json.RootElement.TryGetProperty("success", out var success) &&
            success.ValueKind == JsonValueKind.False;
        return new Dictionary<string, object?>
        {
            ["resultType"] = "complete",
            ["content"] = new[] { new { type = "text", text } },
            ["structuredContent"] = structuredContent,
            ["isError"] = isError,
            ["_meta"] = ServerMetadata()
        };
    }
    /// <summary>
    /// Argument failures map to invalid_arguments and are not retryable.
    /// </summary>
    private static object ToolError(string message) => ToolError("invalid_arguments", message, retryable: false);

    /// <summary>
    /// Variant with extra details. Like the other overloads it bypasses AddContractMetadata but
    /// writes schemaVersion and a null snapshotId itself, so error results keep the contract
    /// fields.
    /// </summary>
    private static object ToolError(string code, string message, object details, bool retryable) => new Dictionary<string, object?>
    {
        ["resultType"] = "complete",
        ["content"] = new[] { new { type = "text", text = message } },
        ["structuredContent"] = new
        {
            schemaVersion = SchemaVersion,
            snapshotId = JsonSerializer.SerializeToElement<string?>(null, Protocol.Json),
            error = new { code, message, retryable, details }
        },
        ["isError"] = true,
        ["_meta"] = ServerMetadata()
    };

    /// <summary>
    /// Plain variant without details; retryable defaults to false.
    /// </summary>
    private static object ToolError(string code, string message, bool retryable = false) => new Dictionary<string, object?>
    {
        ["resultType"] = "complete",
        ["content"] = new[] { new { type = "text", text = message } },
        ["structuredContent"] = new
        {
            schemaVersion = SchemaVersion,
            snapshotId = JsonSerializer.SerializeToElement<string?>(null, Protocol.Json),
            error = new { code, message, retryable }
        },
        ["isError"] = true,
        ["_meta"] = ServerMetadata()
    };

    /// <summary>
    /// Variant carrying the host's control response, cloned so it stays valid independently of its
    /// source document.
    /// </summary>
    private static object ToolError(string code, string message, JsonElement hydraResponse, bool retryable = false) => new Dictionary<string, object?>
    {
        ["resultType"] = "complete",
        ["content"] = new[] { new { type = "text", text = message } },
        ["structuredContent"] = new
        {
            schemaVersion = SchemaVersion,
            snapshotId = JsonSerializer.SerializeToElement<string?>(null, Protocol.Json),
            error = new { code, message, retryable, hydraResponse = hydraResponse.Clone() }
        },
        ["isError"] = true,
        ["_meta"] = ServerMetadata()
    };

    /// <summary>
    /// Carries a stable machine code and a retry hint. ReadResource turns it into error data, and
    /// the code and retryable pair matches the parameters of the ToolError overloads.
    /// </summary>
    private sealed class McpToolException : Exception
    {
        public McpToolException(string code, string message, bool retryable = false) : base(message)
        {
            Code = code;
            Retryable = retryable;
        }

        public string Code { get; }
        public bool Retryable { get; }
    }

    private sealed partial class HydraControlCommandException : Exception
    {
        public JsonElement Response { get; }
        public bool Retryable { get; }

        private static string ControlMessage(JsonElement response)
        {
            var code = response.TryGetProperty("code", out var codeValue) &&
                codeValue.ValueKind == JsonValueKind.String ? codeValue.GetString() : "failed";
            var error = response.TryGetProperty("error", out var errorValue) &&
                errorValue.ValueKind == JsonValueKind.String ? errorValue.GetString() : "HYDRA rejected the control command.";
            return $"HYDRA control {code}: {error}";
        }
    }
    private sealed class UnknownToolException : Exception
    {
    }

    /// <summary>
    /// Ensures schemaVersion and snapshotId on every result. Non-object values are wrapped under
    /// value. For objects, the two fields are set first and the object's own properties then
    /// overwrite them, so a result with its own snapshotId keeps it while others get null.
    /// </summary>
    private static object AddContractMetadata(object value)
    {
        var element = JsonSerializer.SerializeToElement(value, Protocol.Json);
        if (element.ValueKind != JsonValueKind.Object)
            return new { schemaVersion = SchemaVersion, snapshotId = JsonSerializer.SerializeToElement((string?)null, Protocol.Json), value = element };

        var result = new Dictionary<string, object?>
        {
            ["schemaVersion"] = SchemaVersion,
            ["snapshotId"] = JsonSerializer.SerializeToElement((string?)null, Protocol.Json)
        };
        foreach (var property in element.EnumerateObject()) result[property.Name] = property.Value.Clone();
        return result;
    }

    /// <summary>
    /// Successful JSON-RPC response, always HTTP 200.
    /// </summary>
    private static McpHttpResponse Success(JsonElement? id, object result) =>
        new(200, new { jsonrpc = "2.0", id, result });

    /// <summary>
    /// JSON-RPC error envelope. The caller chooses the HTTP status, and data may be null.
    /// </summary>
    private static McpHttpResponse Error(JsonElement? id, int code, string message, int statusCode, object? data = null) =>
        new(statusCode, new { jsonrpc = "2.0", id, error = new { code, message, data } });

    /// <summary>
    /// The version comes from the executing assembly as three components, or 0.0.0 when the
    /// assembly has none.
    /// </summary>
    private static object ServerInfo() => new
    {
        name = "Hydra Connect",
        title = "DORVEFEN HYDRA Telemetry",
        version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0"
    };

    /// <summary>
    /// Attached as _meta to discovery, list, read and tool results.
    /// </summary>
    private static Dictionary<string, object?> ServerMetadata() => new()
    {
        ["io.modelcontextprotocol/serverInfo"] = ServerInfo(),
        ["dev.torberel/schemaVersion"] = SchemaVersion
    };

    /// <summary>
    /// Rebuilt on every access because the optional paragraphs depend on build flags; returned by
    /// initialize and server/discover.
    /// </summary>
    private static string Instructions =>
        "MCP operations require exactly HYDRA 2.3.2.5; older, unknown newer and missing versions are rejected before dispatch. Client/HYDRA/capability/device/benchmark status, method discovery, the guide, validation-only dry-runs and owned benchmark Stop remain available for diagnosis and safety. Read get_mcp_capabilities for current compatibility. Local HYDRA, WireView and CB23 read/control access. Reads and dry-runs require no login. Changes require a registered client with confirmed Discord login; saved login remains valid offline and during maintenance. Logout blocks new changes and benchmark renewal but permits Stop for owned benchmarks. Prefer get_system_health for a bounded overview, then inspect valid, stale and ageMs before using telemetry. Snapshot IDs keep cross-tool reads consistent; history is volatile and bounded. " +
        (AgentBuild.HydraControlEnabled ? "HYDRA exposes an allowlisted 81-method CPU/NVIDIA/Radeon API through domain tools; inspect get_hydra_control_catalog, getCapabilities and getRanges first. GPU IDs are short-lived MCP-local aliases. Run write tools with dryRun first; a real hardware SET requires confirmHardwareWrite=true. SET commands apply immediately, can partially apply, have no disconnect rollback and must never be retried automatically after a timeout; always read back actual state. " : "") +
        "WireView writes require the active deviceId and exact current revision and are persisted with NVM readback and rollback. CB23 accepts only fixed Single Core, Multi Core and Stop actions. No credentials, arbitrary processes, raw unlisted device commands or firmware operations are exposed." +
        (AgentBuild.YCruncherControlEnabled
            ? " y-cruncher supports guarded CPU/RAM stress tests. Read get_ycruncher_status before starting. Renew the returned runId every 2 seconds using control_ycruncher; no renewal for 15 seconds stops locally. Status reads do not renew. Accepted means queued, not process completion; inspect state until stopped. Do not start unlimited runs without explicit user intent."
            : "");

    /// <summary>
    /// Markdown returned for the guide resource; the control paragraph appears only when control is
    /// built in. Its statements about login, dry-runs and confirmation describe checks made
    /// elsewhere, so both must change together.
    /// </summary>
    private static string ResourceGuide =>
        "MCP requires exactly HYDRA 2.3.2.5. Inspect get_mcp_capabilities.hydraCompatibility and get_client_status.mcpHydraCompatibilityCode. Unsupported versions return hydra_version_unsupported before dispatch; unavailable HYDRA returns hydra_unavailable. Discovery/status/guide, validation-only dry-runs and owned benchmark Stop remain accessible. Renewal is blocked; local watchdogs still stop expired runs.\n\n" +
        "# HYDRA Connect local MCP\r\n\r\n" +
        "Reads and dry-runs work without login. Real changes require a valid registration\r\n" +
        "with confirmed Discord login. Saved login works offline and during maintenance.\r\n" +
        "After logout, new changes and benchmark renewal are blocked; owned runs can still\r\n" +
        "be stopped. `get_client_status` reports `writesAuthorized` and\r\n" +
        "`writeAuthorizationCode`; missing login produces `discord_login_required`.\r\n\r\n" +
        "Use `get_system_health` for a compact current overview. Every telemetry response\r\n" +
        "contains `schemaVersion` and `snapshotId`; pass a retained `snapshotId` to the\r\n" +
        "snapshot-aware read tools when several reads must describe the same publication.\r\n" +
        "`get_sensor_history` retains at most 15 minutes in memory and never persists it.\r\n" +
        "Use `get_hydra_changes` with its returned `nextCursor` for bounded change reads.\r\n\r\n" +
        (AgentBuild.HydraControlEnabled
            ? "`get_hydra_control_catalog` documents every allowlisted CPU, NVIDIA and Radeon\r\n" +
              "control method. Read `getCapabilities` and `getRanges` before selecting values.\r\n" +
              "GPU commands use only the MCP-local aliases returned by the matching `getAdapters`.\r\n" +
              "Use `dryRun: true` before every HYDRA hardware write; a real SET additionally\r\n" +
              "requires `confirmHardwareWrite: true`. SET applies immediately, has no disconnect\r\n" +
              "rollback, can partially apply, and a timeout has an unknown outcome. Read actual\r\n" +
              "state after every write or failure and never retry a timed-out SET automatically.\r\n\r\n"
            : "") +
        "Use `dryRun: true` before WireView writes, CB23 starts or y-cruncher starts.\r\n" +
        "y-cruncher still requires a lease renewal every two seconds after a real start.\r\n" +
        "Values marked invalid or stale must not be treated as current measurements.";

    /// <summary>
    /// Builds the tool list in order: the static definitions, without the control tools when
    /// control is disabled, then the y-cruncher tools when enabled, then the two monitoring tools,
    /// which are always appended. The name filter serializes each definition to read its name.
    /// </summary>
    private static object[] AvailableToolDefinitions()
    {
        IEnumerable<object> tools = ToolDefinitions;
        if (!AgentBuild.HydraControlEnabled)
            tools = tools.Where(tool => !HydraControlToolNames.Contains(
                JsonSerializer.SerializeToElement(tool, Protocol.Json).GetProperty("name").GetString()!));
        if (AgentBuild.YCruncherControlEnabled) tools = tools.Concat(YCruncherToolDefinitions);
        return tools.Concat([
            Tool("read_hydra_monitoring_control", "Read HYDRA monitoring",
                "Read the global HYDRA monitoring interval without login or tuning availability.",
                HydraControlApi.ToolInputSchema("monitoring", false), readOnly: true, destructive: false, idempotent: true),
            Tool("write_hydra_monitoring_control", "Write HYDRA monitoring",
                "Set the global interval (100..9999 ms); automatic default 500 ms only from 1000 ms; website follows HYDRA. Preserves HOC/PBO2. Requires Discord login and explicit confirmation; dryRun never changes HYDRA. persist defaults false; diagnostics may raise/save it and later settings saves may persist runtime values.",
                HydraControlApi.ToolInputSchema("monitoring", true), readOnly: false, destructive: false, idempotent: false)
        ]).ToArray();
    }

    /// <summary>
    /// Creates one definition. The output schema is looked up by name, and openWorldHint is always
    /// false; the defaults describe a read-only, idempotent tool.
    /// </summary>
    private static object Tool(string name, string title, string description, object inputSchema,
        bool readOnly = true, bool destructive = false, bool idempotent = true) => new
    {
        name, title, description, inputSchema, outputSchema = McpOutputSchemas.ForTool(name),
        annotations = new { title, readOnlyHint = readOnly, destructiveHint = destructive, idempotentHint = idempotent, openWorldHint = false }
    };

    /// <summary>
    /// An object with no properties and no extra properties allowed, for tools that take no
    /// arguments.
    /// </summary>
    private static object EmptySchema() => new { type = "object", properties = new { }, additionalProperties = false };
    /// <summary>
    /// Matches the format ReadSnapshot and RequiredSnapshot check: exactly 24 hex characters in
    /// either case.
    /// </summary>
    private static object SnapshotIdSchema() => new
    {
        type = "string",
        pattern = "^[0-9A-Fa-f]{24}$",
        maxLength = 24
    };
    private static object SnapshotSchema() => new
    {
        type = "object",
        properties = new { snapshotId = SnapshotIdSchema() },
        additionalProperties = false
    };
    /// <summary>
    /// Schema counterpart of the arguments Select admits; its bounds must match the OptionalInteger
    /// and StringSet calls there.
    /// </summary>
    private static object SelectionSchema() => new
    {
        type = "object",
        properties = new
        {
            snapshotId = SnapshotIdSchema(),
            query = new { type = "string", maxLength = 128, description = "Case-insensitive match against sensor id, name or group." },
            groups = new { type = "array", maxItems = 32, items = new { type = "string" } },
            sensorIds = new { type = "array", maxItems = MaximumSelectedSensors, items = new { type = "string" } },
            includeInvalid = new { type = "boolean", @default = true },
            includeStale = new { type = "boolean", @default = true },
            offset = new { type = "integer", minimum = 0, maximum = MaximumSelectedSensors, @default = 0 },
            limit = new { type = "integer", minimum = 1, maximum = MaximumSelectedSensors, @default = MaximumSelectedSensors }
        },
        additionalProperties = false
    };

    /// <summary>
    /// Same as SelectionSchema with cursor in place of snapshotId.
    /// </summary>
    private static object ChangeSelectionSchema() => new
    {
        type = "object",
        properties = new
        {
            cursor = SnapshotIdSchema(),
            query = new { type = "string", maxLength = 128, description = "Case-insensitive match against sensor id, name or group." },
            groups = new { type = "array", maxItems = 32, items = new { type = "string" } },
            sensorIds = new { type = "array", maxItems = MaximumSelectedSensors, items = new { type = "string" } },
            includeInvalid = new { type = "boolean", @default = true },
            includeStale = new { type = "boolean", @default = true },
            offset = new { type = "integer", minimum = 0, maximum = MaximumSelectedSensors, @default = 0 },
            limit = new { type = "integer", minimum = 1, maximum = MaximumSelectedSensors, @default = MaximumSelectedSensors }
        },
        additionalProperties = false
    };

    /// <summary>
    /// Anchored pattern for a passing test line; the 20 ms timeout bounds the matching time per
    /// line. The named groups feed BuildYCruncherStatus.
    /// </summary>
    private static readonly Regex YCruncherResultPattern =
        new("^(?<test>BKT|BBP|SFTv4|SNT|SVT|FFTv4|NTT63|VSTv3): PASS - (?<value>[0-9]+(?:\\.[0-9]+)?) \\* 10\\^(?<exponent>[0-9]{1,2}) (?<unit>bits|terms) / sec$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(20));

    /// <summary>
    /// The core number has 1 to 4 digits, so it always fits an int.
    /// </summary>
    private static readonly Regex YCruncherCoreErrorPattern =
        new("^COMPUTATION ERROR ON LOGICAL CORE: ([0-9]{1,4})$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(20));

    /// <summary>
    /// Returned with write dry-runs, real writes and the control catalog, except in the monitoring
    /// domain, which has its own warning.
    /// </summary>
    private static readonly string[] HydraControlWarnings =
    [
        "HYDRA SET commands apply immediately and may persist until reset, driver restart or system restart.",
        "A disconnect does not roll back hardware. A failed batch may be partially applied.",
        "A timeout has an unknown outcome: read actual state and never retry the SET automatically.",
        "Live getCapabilities/getRanges values and hardware support remain authoritative.",
        "GET-only range preflight is not a stability test. SET success, runtime intent and capability flags are not verified hardware readback."
    ];

    /// <summary>
    /// Each Uri is matched literally in ReadResource.
    /// </summary>
    private static readonly McpResourceDefinition[] ResourceDefinitions =
    [
        new("hydra://mcp/guide", "mcp-guide", "HYDRA Connect MCP guide",
            "Local safety, snapshot, history and control guidance.", "text/markdown"),
        new("hydra://telemetry/catalog", "telemetry-catalog", "Current telemetry catalog",
            "Current safe sensor catalog with stable indexes, source and declared display resolution.",
            "application/json")
    ];
    /// <summary>
    /// Removed from tools/list when control is disabled; the monitoring tools are not in this set
    /// and stay listed.
    /// </summary>
    private static readonly HashSet<string> HydraControlToolNames = new(StringComparer.Ordinal)
    {
        "get_hydra_control_catalog", "read_hydra_cpu_control", "write_hydra_cpu_control",
        "read_hydra_nvidia_control", "write_hydra_nvidia_control", "read_hydra_radeon_control",
        "write_hydra_radeon_control"
    };

    /// <summary>
    /// Single allowlist for the action check and for the schema enum. It must stay declared above
    /// ToolDefinitions: static initializers run in text order, and moving it below would put null
    /// into that enum.
    /// </summary>
    private static readonly string[] WireViewToolActions =
    [
        "go_to_screen", "set_backlight", "set_fan_mode",
        "set_fan_temperature_source", "set_fan_duty_minimum",
        "set_fan_duty_maximum", "set_fan_temperature_range",
        "set_temperature_limit", "set_current_limit", "set_wire_current_limit",
        "set_power_limit", "set_imbalance_limit",
        "set_imbalance_current_limit", "set_shutdown_wait",
        "set_logging_interval", "set_fault_routing",
        "set_current_scale", "set_power_scale",
        "set_rotation", "set_timeout_mode", "set_cycle_timeout",
        "set_default_screen", "set_theme"
    ];

    /// <summary>
    /// Built once at type initialization, so HydraControlApi.ToolInputSchema and
    /// McpOutputSchemas.ForTool run at that point; an exception there makes the whole type fail to
    /// initialize.
    /// </summary>
    private static readonly object[] ToolDefinitions =
    [
        Tool("get_client_status", "Get client status",
            "Returns the local client, connection, safe settings and update state without credentials.",
            EmptySchema()),
        Tool("get_mcp_capabilities", "Get MCP capabilities",
            "Returns schema, protocol, tool, resource, history and feature capabilities without reading credentials.",
            EmptySchema()),
        Tool("get_hydra_control_catalog", "Get HYDRA control catalog",
            "Lists the allowlisted HYDRA CPU, NVIDIA, Radeon and supported monitoring methods with exact parameter schemas, examples and safety workflow.",
            new
            {
                type = "object",
                properties = new
                {
                    domain = new { type = "string", @enum = new[] { "all", "cpu", "nvidia", "radeon", "monitoring" }, @default = "all" },
                    access = new { type = "string", @enum = new[] { "all", "read", "write" }, @default = "all" }
                },
                additionalProperties = false
            }),
        Tool("read_hydra_cpu_control", "Read HYDRA CPU control",
            "Executes one allowlisted CPU GET through HYDRA's local control API.",
            HydraControlApi.ToolInputSchema("cpu", false)),
        Tool("write_hydra_cpu_control", "Write HYDRA CPU control",
            "Validates or executes one allowlisted CPU SET. Read live capabilities/ranges first and read back after execution.",
            HydraControlApi.ToolInputSchema("cpu", true), readOnly: false, destructive: true, idempotent: false),
        Tool("read_hydra_nvidia_control", "Read HYDRA NVIDIA control",
            "Executes one allowlisted NVIDIA GET. Use getAdapters first; physical GPU keys are replaced by MCP-local aliases.",
            HydraControlApi.ToolInputSchema("nvidia", false)),
        Tool("write_hydra_nvidia_control", "Write HYDRA NVIDIA control",
            "Validates or executes one allowlisted NVIDIA SET using an MCP-local GPU alias. Read live ranges first and read back after execution.",
            HydraControlApi.ToolInputSchema("nvidia", true), readOnly: false, destructive: true, idempotent: false),
        Tool("read_hydra_radeon_control", "Read HYDRA Radeon control",
            "Executes one allowlisted Radeon GET. Use getAdapters first; physical GPU keys are replaced by MCP-local aliases.",
            HydraControlApi.ToolInputSchema("radeon", false)),
        Tool("write_hydra_radeon_control", "Write HYDRA Radeon control",
            "Validates or executes one allowlisted Radeon SET using an MCP-local GPU alias. Read live ranges first and read back after execution.",
            HydraControlApi.ToolInputSchema("radeon", true), readOnly: false, destructive: true, idempotent: false),
        Tool("set_start_with_windows", "Set Windows startup",
            "Enables or disables the verified per-user Windows startup task.",
            new
            {
                type = "object",
                properties = new { enabled = new { type = "boolean" } },
                required = new[] { "enabled" },
                additionalProperties = false
            },
            readOnly: false, idempotent: true),
        Tool("set_hydra_app_pack_folder", "Set APP PACK folder",
            "Validates and persists the existing local HYDRA APP PACK folder. Discord login must already be active.",
            new
            {
                type = "object",
                properties = new { path = new { type = "string", minLength = 1, maxLength = 2048 } },
                required = new[] { "path" },
                additionalProperties = false
            },
            readOnly: false, idempotent: true),
        Tool("get_hydra_status", "Get HYDRA status",
            "Returns HYDRA availability, safe runtime/GPU metadata, memory, source publication details, catalog signature, polling period and sensor count. Accepts a retained snapshotId.",
            SnapshotSchema()),
        Tool("list_hydra_sensors", "List telemetry sensors",
            "Lists complete current HYDRA and optional hardware sensor metadata including stable index and catalog completeness fields. Supports group and text filters.",
            SelectionSchema()),
        Tool("get_hydra_telemetry", "Get telemetry",
            "Returns current HYDRA and optional hardware sensor values with explicit nullable value/ageMs fields, valid/stale quality, source metadata and catalog completeness.",
            SelectionSchema()),
        Tool("get_system_health", "Get system health",
            "Returns a compact current CPU, GPU, memory, WireView and data-quality assessment with explicit warning/critical reasons.",
            SnapshotSchema()),
        Tool("get_active_limits", "Get active limits",
            "Separates explicit active fault/throttle signals, current CPU pressure values and configured WireView limits without guessing undocumented limit state.",
            SnapshotSchema()),
        Tool("get_core_health", "Get core health",
            "Returns per-core temperature, clocks, utilization, voltage, power, available CO data and mapped y-cruncher error counts.",
            SnapshotSchema()),
        Tool("get_sensor_history", "Get sensor history",
            "Returns volatile bounded sensor history with min/max/average and downsampled points. History is never persisted.",
            new
            {
                type = "object",
                properties = new
                {
                    sensorIds = new
                    {
                        type = "array", minItems = 1, maxItems = 32, uniqueItems = true,
                        items = new { type = "string", maxLength = 160 }
                    },
                    seconds = new { type = "integer", minimum = 10, maximum = McpTelemetryHistory.MaximumHistorySeconds, @default = 300 },
                    maxSamples = new { type = "integer", minimum = 2, maximum = 300, @default = 300 },
                    includeStale = new { type = "boolean", @default = false }
                },
                required = new[] { "sensorIds" }, additionalProperties = false
            }, idempotent: true),
        Tool("compare_snapshots", "Compare snapshots",
            "Compares two retained snapshot IDs and returns bounded value/quality changes.",
            new
            {
                type = "object",
                properties = new
                {
                    fromSnapshotId = SnapshotIdSchema(), toSnapshotId = SnapshotIdSchema(),
                    sensorIds = new { type = "array", maxItems = 128, uniqueItems = true, items = new { type = "string", maxLength = 160 } },
                    includeUnchanged = new { type = "boolean", @default = false },
                    minimumAbsoluteDelta = new { type = "number", minimum = 0, @default = 0 }
                },
                required = new[] { "fromSnapshotId", "toSnapshotId" }, additionalProperties = false
            }),
        Tool("get_hydra_changes", "Get telemetry changes",
            "Returns only values changed since a retained cursor and supplies the next cursor. An omitted cursor returns a baseline.",
            ChangeSelectionSchema()),
        Tool("get_benchmark_analysis", "Get benchmark analysis",
            "Correlates the current or latest CB23/y-cruncher run with bounded retained telemetry and per-core health.",
            new
            {
                type = "object",
                properties = new
                {
                    kind = new { type = "string", @enum = new[] { "auto", "cb23", "ycruncher" }, @default = "auto" },
                    runId = new { type = "string", maxLength = 64 },
                    sensorIds = new { type = "array", maxItems = 128, uniqueItems = true, items = new { type = "string", maxLength = 160 } },
                    maxSamples = new { type = "integer", minimum = 2, maximum = McpTelemetryHistory.MaximumFrames, @default = 600 }
                },
                additionalProperties = false
            }),
        Tool("list_hydra_logs", "List HYDRA logs",
            "Lists readable local HYDRA text logs, newest first.",
            new
            {
                type = "object",
                properties = new
                {
                    limit = new { type = "integer", minimum = 1, maximum = 500, @default = 100 }
                },
                additionalProperties = false
            }),
        Tool("read_hydra_log", "Read HYDRA log",
            "Returns a bounded live tail of one file from list_hydra_logs.",
            new
            {
                type = "object",
                properties = new
                {
                    path = new { type = "string", maxLength = Protocol.MaximumLogPathLength },
                    tailLines = new { type = "integer", minimum = 1, maximum = 2000, @default = 200 },
                    maximumCharacters = new { type = "integer", minimum = 256, maximum = 200000, @default = 50000 }
                },
                required = new[] { "path" }, additionalProperties = false
            }),
        Tool("search_logs", "Search local logs",
            "Searches bounded sanitized HYDRA, CB23 and y-cruncher log data with source and time filters.",
            new
            {
                type = "object",
                properties = new
                {
                    query = new { type = "string", minLength = 1, maxLength = 128 },
                    sources = new { type = "array", maxItems = 3, uniqueItems = true, items = new { type = "string", @enum = new[] { "hydra", "cb23", "ycruncher" } } },
                    caseSensitive = new { type = "boolean", @default = false },
                    maxMatches = new { type = "integer", minimum = 1, maximum = 500, @default = 100 },
                    hydraFileLimit = new { type = "integer", minimum = 1, maximum = 100, @default = 50 },
                    tailLines = new { type = "integer", minimum = 1, maximum = 2000, @default = 2000 },
                    afterUtc = new { type = "string", format = "date-time", maxLength = 64 },
                    beforeUtc = new { type = "string", format = "date-time", maxLength = 64 }
                },
                required = new[] { "query" }, additionalProperties = false
            }),
        Tool("get_wireview_status", "Get WireView status",
            "Returns locally enumerated devices, active binding, typed configuration and the revision required for writes. The physical UID is omitted.",
            EmptySchema()),
        Tool("bind_wireview_device", "Bind WireView device",
            "Selects one currently enumerated WireView COM device and persists its pseudonymous binding.",
            new
            {
                type = "object",
                properties = new
                {
                    portName = new { type = "string", pattern = "^COM[1-9][0-9]{0,4}$", maxLength = 16 }
                },
                required = new[] { "portName" }, additionalProperties = false
            },
            readOnly: false, idempotent: true),
        Tool("write_wireview_configuration", "Write WireView configuration",
            "Applies one typed allowlisted WireView action to the bound device, persists it to NVM, verifies CRC/readback and rolls back on failure.",
            new
            {
                type = "object",
                properties = new
                {
                    deviceId = new { type = "string", pattern = "^WV-[0-9A-F]{12}$", maxLength = 15 },
                    expectedRevision = new { type = "string", pattern = "^[0-9A-F]{16}$", maxLength = 16 },
                    action = new { type = "string", @enum = WireViewToolActions },
                    values = new
                    {
                        type = "array", minItems = 1, maxItems = 5, items = new { type = "number" },
                        description = WireViewValuesDescription
                    },
                    dryRun = new { type = "boolean", @default = false, description = "Validates device, revision, values and write availability without writing." }
                },
                required = new[] { "deviceId", "expectedRevision", "action", "values" }, additionalProperties = false
            },
            readOnly: false, destructive: true, idempotent: false),
        Tool("get_cb23_status", "Get CB23 status",
            "Returns local Cinebench R23 availability, run state, elapsed timestamps, scores and the bounded privacy-filtered live log.",
            EmptySchema()),
        Tool("control_cb23", "Control CB23",
            "Starts the fixed Multi Core or Single Core benchmark, or stops only the process started by this client.",
            new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", @enum = new[] { "start_multi_core", "start_single_core", "stop" } },
                    dryRun = new { type = "boolean", @default = false, description = "Validates a start without launching CB23. Not accepted for Stop." }
                },
                required = new[] { "action" }, additionalProperties = false
            }, false, true, false)
    ];

    /// <summary>
    /// Appended to tools/list only when y-cruncher control is enabled. The oneOf schema follows
    /// ControlYCruncher's branches: start needs the plan and forbids runId, while stop and renew
    /// need runId and forbid the plan fields.
    /// </summary>
    private static readonly object[] YCruncherToolDefinitions =
    [
        Tool("get_ycruncher_status", "Get y-cruncher status",
            "Returns availability, physical core IDs with actual SMT mapping, safe memory limit, run state/results and at most 200 privacy-filtered log lines. Discovery is asynchronous when unavailable. Does not renew a lease.",
            EmptySchema()),
        Tool("control_ycruncher", "Control y-cruncher",
            "Starts guarded CPU/RAM stress tests from the configured verified APP PACK. START requires all start settings; STOP and RENEW require only action and runId. Renew an MCP-started run every 2 seconds; after 15 seconds without renewal it stops locally. Browser runs cannot be renewed here. Local STOP can stop either origin's owned run. No automatic restart. Check status after acceptance to confirm start/termination. CPU/RAM instability may freeze the machine.",
            new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", @enum = new[] { "start", "stop", "renew" } },
                    runId = new { type = "string", pattern = "^[0-9a-f]{32}$" },
                    tests = new { type = "array", minItems = 1, maxItems = 8, uniqueItems = true, items = new { type = "string", @enum = new[] { "BKT", "BBP", "SFTv4", "SNT", "SVT", "FFTv4", "NTT63", "N63", "VSTv3", "VT3" } }, description = "No duplicate aliases. ALL: all eight tests. CPU: BKT, BBP, SFTv4, SNT, SVT. MEMORY: FFTv4, NTT63, VSTv3 (also loads CPU)." },
                    coreIds = new { type = "array", minItems = 1, maxItems = 1024, uniqueItems = true, items = new { type = "integer", minimum = 0, maximum = 1023 }, description = "Physical core IDs from status, not logical processor numbers." },
                    smt = new { type = "boolean" },
                    avxDisabledTests = new { type = "array", maxItems = 8, uniqueItems = true, items = new { type = "string", @enum = new[] { "BKT", "BBP", "SFTv4", "SNT", "SVT", "FFTv4", "NTT63", "N63", "VSTv3", "VT3" } }, description = "Subset of selected tests to run without AVX using the verified SSE3 binary. Omitted retains automatic selection; an explicit array must match avxCapabilities and include selected fixed-OFF tests such as BKT. Mixed modes share one lease and total time budget." },
                    dryRun = new { type = "boolean", @default = false, description = "Validates an explicit start plan without launching a process or creating a lease." },
                    memoryBytes = new { type = "integer", minimum = 268435456, maximum = 1125899906842624, description = "Must also fit current maximumMemoryBytes; 1 GiB = 1073741824 bytes. Rechecked immediately before launch." },
                    secondsPerTest = new { type = "integer", minimum = 5, maximum = 3600 },
                    secondsTotal = new { type = "integer", minimum = 0, maximum = 86400, description = "60..86400 seconds, or explicit 0 for unlimited. 1..59 rejected. Lease remains mandatory." }
                },
                required = new[] { "action" },
                oneOf = new object[]
                {
                    new { properties = new { action = new { @const = "start" } }, required = new[] { "tests", "coreIds", "smt", "memoryBytes", "secondsPerTest", "secondsTotal" }, not = new { required = new[] { "runId" } } },
                    new { properties = new { action = new { @enum = new[] { "stop", "renew" } } }, required = new[] { "runId" }, not = new { anyOf = new[] { new { required = new[] { "tests" } }, new { required = new[] { "coreIds" } }, new { required = new[] { "smt" } }, new { required = new[] { "memoryBytes" } }, new { required = new[] { "secondsPerTest" } }, new { required = new[] { "secondsTotal" } }, new { required = new[] { "avxDisabledTests" } }, new { required = new[] { "dryRun" } } } } }
                },
                additionalProperties = false
            }, readOnly: false, destructive: true, idempotent: false)
    ];
}

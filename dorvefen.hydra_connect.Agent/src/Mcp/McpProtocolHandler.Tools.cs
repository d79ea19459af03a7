/*
 * tools/call for McpProtocolHandler. CallTool reads params.name and params.arguments, refuses
 * names that tools/list does not offer, runs the HYDRA version check for the tools that need it and
 * dispatches to the result builders. Snapshot tools get the frame ReadSnapshot selects; the four
 * bounded analysis calls take the request's cancellation token and one of the _analysisAdmission
 * slots. Results go through ToolResult, dry-runs first through CheckDryRunCompatibility, and every
 * expected failure becomes a ToolError with a stable code inside a successful JSON-RPC response.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Mcp;

public sealed partial class McpProtocolHandler
{
    /// <summary>
    /// A missing or non-string name is a JSON-RPC invalid-params error; a modern request never gets
    /// here without one, because ValidateProtocolHeaders matches it against Mcp-Name, so the error
    /// keeps the legacy HTTP 200. Absent arguments stay default(JsonElement), which every argument
    /// helper reads as no arguments.
    /// </summary>
    private McpHttpResponse CallTool(JsonElement root, JsonElement? id, CancellationToken cancellationToken)
    {
        if (!root.TryGetProperty("params", out var parameters) || parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
            return Error(id, -32602, "Invalid tool call parameters", 200);
        var name = nameElement.GetString()!;
        var arguments = parameters.TryGetProperty("arguments", out var argumentsElement) ? argumentsElement : default;
        try
        {
            if (!AvailableToolDefinitions().Any(tool =>
                    JsonSerializer.SerializeToElement(tool, Protocol.Json).GetProperty("name").GetString() == name))
                throw new UnknownToolException();
            if (arguments.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Object)
                throw new ArgumentException("arguments must be an object.");
            if (RequiresCompatibleHydra(name, arguments)) RequireCompatibleHydra();
            var result = name switch
            {
                "get_client_status" => BuildClientStatus(arguments),
                "get_mcp_capabilities" => BuildCapabilities(arguments),
                "get_hydra_control_catalog" => BuildHydraControlCatalog(arguments),
                "read_hydra_cpu_control" => InvokeHydraControl(arguments, "cpu", false),
                "write_hydra_cpu_control" => InvokeHydraControl(arguments, "cpu", true),
                "read_hydra_nvidia_control" => InvokeHydraControl(arguments, "nvidia", false),
                "write_hydra_nvidia_control" => InvokeHydraControl(arguments, "nvidia", true),
                "read_hydra_radeon_control" => InvokeHydraControl(arguments, "radeon", false),
                "write_hydra_radeon_control" => InvokeHydraControl(arguments, "radeon", true),
                "read_hydra_monitoring_control" => InvokeHydraControl(arguments, "monitoring", false),
                "write_hydra_monitoring_control" => InvokeHydraControl(arguments, "monitoring", true),
                "set_start_with_windows" => SetStartWithWindows(arguments),
                "set_hydra_app_pack_folder" => SetHydraAppPackFolder(arguments),
                "get_hydra_status" => BuildStatus(ReadSnapshot(arguments), arguments),
                "list_hydra_sensors" => BuildSensorList(ReadSnapshot(arguments), arguments),
                "get_hydra_telemetry" => BuildTelemetry(ReadSnapshot(arguments), arguments),
                "get_system_health" => BuildSystemHealth(arguments),
                "get_active_limits" => BuildActiveLimits(arguments),
                "get_core_health" => BuildCoreHealth(arguments),
                "get_sensor_history" => Analyze(BuildSensorHistory, arguments, cancellationToken),
                "compare_snapshots" => Analyze(CompareSnapshots, arguments, cancellationToken),
                "get_hydra_changes" => BuildChanges(arguments),
                "get_benchmark_analysis" => Analyze(BuildBenchmarkAnalysis, arguments, cancellationToken),
                "list_hydra_logs" => BuildLogList(arguments),
                "read_hydra_log" => BuildLogTail(arguments),
                "search_logs" => Analyze(SearchLogs, arguments, cancellationToken),
                "get_wireview_status" => GetWireViewStatus(arguments),
                "bind_wireview_device" => BindWireViewDevice(arguments),
                "write_wireview_configuration" => WriteWireViewConfiguration(arguments),
                "get_cb23_status" => GetCb23Status(arguments),
                "control_cb23" => ControlCb23(arguments),
                "get_ycruncher_status" => GetYCruncherStatus(arguments),
                "control_ycruncher" => ControlYCruncher(arguments),
                _ => throw new UnknownToolException()
            };
            // Reads and dry-runs are the non-mutating calls; CheckDryRunCompatibility returns
            // every result that is not an executable dry-run unchanged.
            if (!IsMutatingCall(name, arguments)) result = CheckDryRunCompatibility(result);
            return Success(id, ToolResult(result));
        }
        catch (UnknownToolException)
        {
            return Success(id, ToolError("unknown_tool", "Unknown or unavailable tool: " + name + "."));
        }
        catch (McpToolException ex)
        {
            return Success(id, ToolError(ex.Code, ex.Message, ex.Retryable));
        }
        catch (McpAuthorizationException ex)
        {
            return Success(id, ToolError("discord_login_required", ex.Message));
        }
        catch (HydraControlCommandException ex)
        {
            return Success(id, ToolError("hydra_control_failed", ex.Message, ex.Response, ex.Retryable));
        }
        catch (HydraControlPreflightException ex)
        {
            return Success(id, ToolError(ex.Code, ex.Message));
        }
        catch (HydraControlBusyException ex)
        {
            return Success(id, ToolError("hydra_control_busy", ex.Message, retryable: true));
        }
        catch (ArgumentException ex)
        {
            return Success(id, ToolError(ex.Message));
        }
        catch (TimeoutException)
        {
            // A timed-out control call has an unknown outcome, so it is never marked retryable.
            return Success(id, ToolError("timeout", "The operation timed out; read the actual state before any retry."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException)
        {
            return Success(id, ToolError("unavailable", ex.Message, retryable: true));
        }
    }

    /// <summary>
    /// Waits for one of the two analysis slots, cancellable by the request token, and frees it when
    /// the analysis ends or throws.
    /// </summary>
    private object Analyze(Func<JsonElement, CancellationToken, object> analysis, JsonElement arguments,
        CancellationToken cancellationToken)
    {
        _analysisAdmission.Wait(cancellationToken);
        try { return analysis(arguments, cancellationToken); }
        finally { _analysisAdmission.Release(); }
    }

    private sealed partial class HydraControlCommandException
    {
        /// <summary>
        /// Keeps the whole rejected response; a boolean retryable in it marks the call as safe to
        /// repeat, and anything else leaves it false.
        /// </summary>
        public HydraControlCommandException(JsonElement response) : base(ControlMessage(response))
        {
            Response = response;
            Retryable = response.TryGetProperty("retryable", out var retryable) &&
                retryable.ValueKind == JsonValueKind.True;
        }
    }
}

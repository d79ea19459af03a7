/*
 * The client-state, settings, WireView, benchmark and HYDRA control operations the MCP handler
 * calls. LocalMcpControlProvider serves them in the agent; UnavailableMcpControlProvider refuses
 * every one. ControlYCruncher takes no settings for stop and renew, so they default to null.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Mcp;

public interface IMcpControlProvider
{
    McpClientState GetClientState();

    McpClientState SetStartWithWindows(bool enabled);

    McpClientState SetHydraAppPackFolder(string path);

    McpWireViewState GetWireViewState();

    McpWireViewBindingResult BindWireViewDevice(string portName);

    WireViewWriteResultMessage WriteWireView(
        string deviceId,
        string expectedRevision,
        string action,
        IReadOnlyList<double> values);

    Cb23StateMessage GetCb23State();

    Cb23CommandResultMessage ControlCb23(string action);

    YCruncherStateMessage GetYCruncherState();

    YCruncherResultMessage ControlYCruncher(string action, string? runId, YCruncherSettings? parameters = null);

    JsonElement InvokeHydraControl(string method, JsonElement parameters);

    JsonElement ValidateHydraControl(string method, JsonElement parameters);
}

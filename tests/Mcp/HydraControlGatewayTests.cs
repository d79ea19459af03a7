/*
 * Checks that HydraControlGateway never lets physical GPU keys reach the caller. Keys returned by
 * getAdapters come back as numbered aliases. An alias sent in a later request is swapped back to
 * its physical key before the transport sees it. An alias the gateway never issued is refused.
 * AdapterTransport records each sent call so both directions can be checked.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Hydra;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Mcp;

public sealed class HydraControlGatewayTests
{
    /// <summary>Answers getAdapters with two physical keys and echoes every other request.</summary>
    private sealed class AdapterTransport : IHydraControlTransport
    {
        public List<(string Method, JsonElement Parameters)> Sent { get; } = [];

        public JsonElement Invoke(string method, JsonElement parameters, int timeoutMilliseconds)
        {
            Sent.Add((method, parameters));
            return JsonSerializer.SerializeToElement(method.EndsWith("getAdapters")
                ? new { ok = true, result = (object)new { adapters = new[] { new { gpuId = "PCI\\VEN_10DE&1" }, new { gpuId = "PCI\\VEN_10DE&2" } } } }
                : new { ok = true, result = (object)parameters });
        }
    }

    [Fact]
    public void GpuKeysReachClientsOnlyAsAliasesAndUnknownAliasesAreRefused()
    {
        var transport = new AdapterTransport();
        var gateway = new HydraControlGateway(transport);
        var adapters = gateway.Invoke(HydraControlApi.Get("nvidia.getAdapters", "nvidia", false), JsonSerializer.SerializeToElement(new { }), null);
        // Each alias is the vendor name plus the adapter's 1-based position in the returned list.
        Assert.Equal("[{\"gpuId\":\"nvidia-1\"},{\"gpuId\":\"nvidia-2\"}]", adapters.GetProperty("result").GetProperty("adapters").GetRawText());

        var ranges = gateway.Invoke(HydraControlApi.Get("nvidia.getRanges", "nvidia", false), JsonSerializer.SerializeToElement(new { gpuId = "nvidia-2" }), null);
        // The transport received the physical key of the second adapter, not the alias.
        Assert.Equal("PCI\\VEN_10DE&2", transport.Sent[^1].Parameters.GetProperty("gpuId").GetString());
        // The echoed result carried the physical key, yet the caller sees the alias again.
        Assert.Equal("nvidia-2", ranges.GetProperty("result").GetProperty("gpuId").GetString());

        Assert.Throws<ArgumentException>(() => gateway.Invoke(HydraControlApi.Get("nvidia.getRanges", "nvidia", false),
            JsonSerializer.SerializeToElement(new { gpuId = "nvidia-3" }), null));
        // The refused call never reached the transport; only getAdapters and getRanges were sent.
        Assert.Equal(2, transport.Sent.Count);
    }
}

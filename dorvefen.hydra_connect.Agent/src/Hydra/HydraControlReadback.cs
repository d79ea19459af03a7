/*
 * Labels the values in a control response by whether they count as real hardware readback.
 * Describe is the entry point: for a write it skips the walk and always reports writeVerified
 * false. For a read it hands the result subtree to Visit, which recurses through objects and
 * arrays and appends to one shared list. Each entry carries a dotted path such as
 * result.axes[0].position.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dorvefen.hydra_connect.Agent.Hydra;

internal static class HydraControlReadback
{
    public static object Describe(JsonElement response, bool write)
    {
        var fields = new List<object>();
        // A write, or a read without a result property, returns an empty field list.
        if (!write && response.TryGetProperty("result", out var result))
            Visit(result, "result", fields, 0);
        return new
        {
            status = write ? "readback_required" : "source_classified",
            writeVerified = false,
            fields,
            note = "A successful SET is not hardware confirmation. Only explicit available hardware sources report readback; runtime intent, profiles, capabilities and cached targets are not measurements."
        };
    }

    private static void Visit(JsonElement value, string path, List<object> fields, int depth)
    {
        // Stops descending past depth 12 or once 128 entries exist. The check runs on entry, so
        // one object's own entries can still be added after the count is reached.
        if (depth > 12 || fields.Count >= 128) return;
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (value.TryGetProperty("source", out var sourceElement) &&
                sourceElement.ValueKind == JsonValueKind.String)
            {
                var source = sourceElement.GetString()!;
                // A missing available property counts as available. If it is present, only JSON
                // true does, so false, null or a string all mean unavailable.
                var available = !value.TryGetProperty("available", out var availableElement) ||
                    availableElement.ValueKind == JsonValueKind.True;
                var hardware = available && source == "hardware";
                // For example, {source:"hardware", available:false} gives kind unavailable and
                // hardwareReadbackReported false, while {source:"profile"} gives
                // not_hardware_confirmed.
                fields.Add(new
                {
                    path,
                    source,
                    available,
                    hardwareReadbackReported = hardware,
                    kind = !available ? "unavailable" : source switch
                    {
                        "hardware" => "hardware_readback",
                        "runtimeIntent" => "runtime_intent",
                        "pmStatusLog" => "monitoring_sample",
                        _ => "not_hardware_confirmed"
                    }
                });
            }

            foreach (var property in value.EnumerateObject())
            {
                // Boolean *HardwareReadback flags describe a capability and are never reported as
                // readback. Their value only fills available.
                if (property.Name.EndsWith("HardwareReadback", StringComparison.Ordinal) &&
                    property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    fields.Add(new
                    {
                        path = path + "." + property.Name,
                        source = "capability_probe",
                        available = property.Value.GetBoolean(),
                        hardwareReadbackReported = false,
                        kind = "hardware_readback_capability"
                    });
                }
                Visit(property.Value, path + "." + property.Name, fields, depth + 1);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            // Array items get an index suffix, for example result.values[2].
            foreach (var item in value.EnumerateArray())
                Visit(item, path + $"[{index++}]", fields, depth + 1);
        }
    }
}

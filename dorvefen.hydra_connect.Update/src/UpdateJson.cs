using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorvefen.hydra_connect.Update;

/// <summary>The single, explicit manifest/envelope schema contract.</summary>
public static class UpdateJson
{
    /// <summary>Strict ordinal member names, no unmapped members and bounded nesting.</summary>
    public static readonly JsonSerializerOptions Strict = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        MaxDepth = 16
    };
}

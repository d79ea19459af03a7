/*
 * Total and available physical memory in bytes, with a range check.
 */
using System.Text.Json.Serialization;

namespace dorvefen.hydra_connect.Contracts;

public sealed record SystemMemorySnapshot(long TotalPhysicalBytes, long AvailablePhysicalBytes)
{
    /// <summary>
    /// Left out of JSON; requires 0 &lt; total &lt;= 2^50 bytes and 0 &lt;= available &lt;= total.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        TotalPhysicalBytes > 0
        && TotalPhysicalBytes <= 1125899906842624L
        && AvailablePhysicalBytes >= 0
        && AvailablePhysicalBytes <= TotalPhysicalBytes;
}

/*
 * Asks the Windows network list manager over COM for the current connection cost and returns true
 * unless the connection is plainly unrestricted. Every failure path, from COM activation to a
 * failing GetCost, counts as metered or unknown.
 */
using System.Runtime.InteropServices;

namespace dorvefen.hydra_connect.Agent.Updates;

internal static class WindowsNetworkCostPolicy
{
    private static readonly Guid NetworkListManagerClass = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
    private const uint Unrestricted = 0x00000001;
    private const uint Fixed = 0x00000002;
    private const uint Variable = 0x00000004;
    private const uint OverDataLimit = 0x00010000;
    private const uint Congested = 0x00020000;
    private const uint Roaming = 0x00040000;
    private const uint ApproachingDataLimit = 0x00080000;

    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        [PreserveSig] int GetCost(out uint cost, nint destinationAddress);
    }

    public static bool IsMeteredOrUnknown()
    {
        object? instance = null;
        try
        {
            instance = Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClass, true)!);
            // A failed cast or a non-zero HRESULT from GetCost returns true, so callers lean
            // toward treating the link as metered.
            if (instance is not INetworkCostManager manager ||
                manager.GetCost(out var cost, 0) != 0) return true;
            var problems = Fixed | Variable | OverDataLimit | ApproachingDataLimit | Roaming | Congested;
            // Only Unrestricted with none of the problem flags passes: a cost of 0x1 returns
            // false, while 0x1 | Roaming (0x40001) returns true.
            return !((cost & Unrestricted) != 0 && (cost & problems) == 0);
        }
        catch (Exception exception) when (
            exception is COMException or InvalidCastException or UnauthorizedAccessException or
                PlatformNotSupportedException)
        {
            return true;
        }
        finally
        {
            if (instance is not null && Marshal.IsComObject(instance))
            {
                // The release is best effort, so a cleanup failure cannot replace the answer
                // already being returned.
                try { Marshal.FinalReleaseComObject(instance); } catch { }
            }
        }
    }
}

/*
 * Checks a file's Authenticode signature through WinVerifyTrust and then compares the signing
 * certificate's simple name with one fixed string. Both checks must pass. The path string and the
 * native file-info block are allocated in unmanaged memory for each call and released in the
 * finally block. The method returns false on non-Windows systems, on any non-zero trust result, or
 * when the certificate cannot be read.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal static class AuthenticodeTrust
{
    /// <summary>
    /// This is the well-known generic Authenticode verification action identifier passed to
    /// WinVerifyTrust.
    /// </summary>
    private static readonly Guid GenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint NoUi = 0x00000002;
    private const uint NoRevocationChecks = 0x00000000;
    private const uint FileChoice = 0x00000001;
    private const uint CacheOnlyUrlRetrieval = 0x00001000;

    /// <summary>
    /// The field order and sizes must match the native WINTRUST_FILE_INFO layout, because the
    /// struct is copied to unmanaged memory byte for byte.
    /// </summary>
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// This mirrors WINTRUST_DATA. StateAction is left at zero, so WinVerifyTrust keeps no state
    /// and no closing call is needed.
    /// </summary>
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

    public static bool IsValidMaxonFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        var filePathMemory = IntPtr.Zero;
        var fileInfoMemory = IntPtr.Zero;
        try
        {
            filePathMemory = Marshal.StringToCoTaskMemUni(path);
            // FileHandle stays zero, so WinVerifyTrust opens the file by path.
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathMemory,
            };
            fileInfoMemory = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // false is passed because the freshly allocated block holds no earlier structure to
            // release.
            Marshal.StructureToPtr(fileInfo, fileInfoMemory, false);

            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = NoUi,
                RevocationChecks = NoRevocationChecks,
                UnionChoice = FileChoice,
                FileInfo = fileInfoMemory,
                ProviderFlags = CacheOnlyUrlRetrieval,
            };
            var action = GenericVerifyV2;
            // Any non-zero return, such as for an unsigned or untrusted file, is treated as
            // failure.
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref trustData) != 0)
            {
                return false;
            }
            // The ordinal comparison requires the subject's simple name to match exactly,
            // including case.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false),
                "MAXON Computer GmbH", StringComparison.Ordinal);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // This covers files whose embedded signature or certificate cannot be read.
            return false;
        }
        finally
        {
            // The zero checks cover an exception thrown before either allocation happened. Each
            // block is freed with the allocator that created it.
            if (fileInfoMemory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fileInfoMemory);
            }
            if (filePathMemory != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(filePathMemory);
            }
        }
    }
}

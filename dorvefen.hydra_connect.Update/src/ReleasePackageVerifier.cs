/*
 * Verifies a downloaded update archive and stages its files, or re-checks a release already
 * installed on disk. VerifyAndExtract first matches the archive's length and SHA-256 against the
 * signed update manifest. It then parses the archive's embedded release manifest, validates it
 * through ValidateReleaseIdentity, and requires the archive's entries to equal that file list plus
 * the manifest itself. Each listed file is streamed into an empty staging directory while its size
 * and hash are checked, and the release manifest is written last. VerifyInstalledRelease applies
 * the same identity and path rules to files on disk, and every file-system path goes through
 * ResolveInside and HasReparsePoint.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace dorvefen.hydra_connect.Update;

public static partial class ReleasePackageVerifier
{
    /// <summary>
    /// Caps the managed-file list; the archive may hold one extra entry for the release manifest,
    /// so it can have up to 257 entries.
    /// </summary>
    public const int MaximumManagedFiles = 256;
    /// <summary>
    /// 512 MiB (536,870,912 bytes); it bounds both the archive length and the running sum of
    /// declared file sizes.
    /// </summary>
    public const long MaximumExtractedBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// 128 KiB (131,072 bytes), checked against an entry's declared length before any buffer is
    /// allocated for it.
    /// </summary>
    public const int MaximumReleaseManifestBytes = 128 * 1024;
    /// <summary>
    /// Both the archive entry name and the installed file name of the release manifest;
    /// ValidateReleaseIdentity forbids a managed file from using it.
    /// </summary>
    public const string ReleaseManifestName = "release-manifest.json";

    /// <summary>
    /// Returns the parsed release manifest and the staging path only after every check passes, and
    /// throws on the first failure. The staging directory must be absent or empty, because the
    /// files are opened with CreateNew.
    /// </summary>
    public static VerifiedReleasePackage VerifyAndExtract(string archivePath, string stagingDirectory, VerifiedClientUpdate update, string expectedEnvironment, string expectedServerOrigin)
    {
        // The full path is resolved once, so the hash pass and ZipFile.OpenRead both act on the
        // same file.
        var archive = new FileInfo(Path.GetFullPath(archivePath));
        // The length must equal the signed PackageSize exactly, and an archive that is itself a
        // reparse point is refused instead of followed.
        if (!archive.Exists || (archive.Attributes & FileAttributes.ReparsePoint) != 0 || archive.Length != update.Manifest.PackageSize || archive.Length > MaximumExtractedBytes)
        {
            throw new InvalidDataException("The update package size does not match its signed manifest.");
        }

        using (var input = archive.OpenRead())
        {
            // The whole archive is hashed before the zip reader touches it, so no entry is parsed
            // from bytes that failed the hash check.
            byte[] hash = SHA256.HashData(input);
            // Convert.FromHexString throws FormatException on malformed hex, and FixedTimeEquals
            // returns false when the lengths differ.
            byte[] expectedHash = Convert.FromHexString(update.Manifest.PackageSha256);
            if (!CryptographicOperations.FixedTimeEquals(hash, expectedHash))
            {
                throw new InvalidDataException("The update package hash does not match its signed manifest.");
            }
        }

        string staging = Path.GetFullPath(stagingDirectory);
        // Leftover entries would make the later CreateNew opens throw, or would mix old files into
        // the staged release.
        if (Directory.Exists(staging) && Directory.EnumerateFileSystemEntries(staging).Any())
        {
            throw new InvalidOperationException("The update staging directory is not empty.");
        }
        Directory.CreateDirectory(staging);
        // The directory is checked after it is created; with candidate equal to root,
        // HasReparsePoint inspects only the root's own attributes.
        if (HasReparsePoint(staging, staging))
        {
            throw new InvalidDataException("The update staging directory is unsafe.");
        }

        using ZipArchive zip = ZipFile.OpenRead(archive.FullName);
        // Zero entries, or more than the 256 managed files plus the manifest, ends the check
        // before any entry is read.
        if (zip.Entries.Count <= 0 || zip.Entries.Count > MaximumManagedFiles + 1)
        {
            throw new InvalidDataException("The update package contains an invalid number of entries.");
        }

        // Take(2) is enough to tell one match from duplicates, and normalising first makes a
        // backslash-named copy count as a duplicate as well.
        ZipArchiveEntry[] releaseManifestEntries = zip.Entries.Where(entry => string.Equals(NormalizeEntryName(entry.FullName), ReleaseManifestName, StringComparison.Ordinal)).Take(2).ToArray();
        // The declared length comes from the zip header, and ReadExactlyBounded then confirms that
        // the stream matches it.
        if (releaseManifestEntries.Length != 1 || releaseManifestEntries[0].Length is <= 0 or > MaximumReleaseManifestBytes)
        {
            throw new InvalidDataException("The package release manifest is missing or invalid.");
        }
        ZipArchiveEntry releaseManifestEntry = releaseManifestEntries[0];
        ReleasePackageManifest release;
        using (Stream input = releaseManifestEntry.Open())
        {
            // The checked cast cannot overflow, because the length was already bounded to 131,072
            // bytes.
            byte[] bytes = ReadExactlyBounded(input, checked((int)releaseManifestEntry.Length), MaximumReleaseManifestBytes);
            try
            {
                // A JSON null literal deserialises to null, which is why the explicit throw is
                // needed.
                release = JsonSerializer.Deserialize<ReleasePackageManifest>(bytes, UpdateJson.Strict) ?? throw new InvalidDataException("The package release manifest is empty.");
            }
            catch (System.Text.Json.JsonException exception)
            {
                // Parse errors are rewrapped so that every rejection surfaces as
                // InvalidDataException.
                throw new InvalidDataException("The package release manifest is invalid.", exception);
            }
        }
        // Validation must run before ToDictionary, which would throw ArgumentException if two
        // paths differed only in case.
        ValidateReleaseManifest(release, update.Manifest, expectedEnvironment, expectedServerOrigin);
        Dictionary<string, ManagedReleaseFile> expectedFiles = release.ManagedFiles.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ZipArchiveEntry> actualEntries = new(StringComparer.OrdinalIgnoreCase);
        // Every entry must pass this loop. A directory entry has an empty Name and is rejected, so
        // the archive may hold files only.
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            string normalized = NormalizeEntryName(entry.FullName);
            // The backslash test reads the raw name, because normalisation would hide the
            // backslash. A failing TryAdd catches two entries whose names differ only in case.
            if (entry.FullName.Contains('\\') || string.IsNullOrEmpty(entry.Name) || !IsSafeRelativePath(normalized) || !actualEntries.TryAdd(normalized, entry))
            {
                throw new InvalidDataException("The update package contains an unsafe or duplicate path.");
            }
        }

        // Example: managed files app.exe and lib/x.dll give {app.exe, lib/x.dll,
        // release-manifest.json}, and any extra or missing entry fails SetEquals.
        HashSet<string> allowed = expectedFiles.Keys.Append(ReleaseManifestName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!actualEntries.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(allowed))
        {
            throw new InvalidDataException("The update package file list does not match its release manifest.");
        }

        // Files are extracted in manifest order, and the lookup by manifest path ignores case
        // because actualEntries uses OrdinalIgnoreCase.
        foreach (ManagedReleaseFile expected in release.ManagedFiles)
        {
            ExtractVerified(actualEntries[expected.Path], expected, staging);
        }
        // The manifest is written only after every managed file passes, so its presence in staging
        // follows a complete extraction.
        ExtractReleaseManifest(releaseManifestEntry, staging);

        return new VerifiedReleasePackage(release, staging);
    }

    /// <summary>
    /// Applies only the count and size bounds to the embedded manifest; no archive hash, identity
    /// or path checks run here.
    /// </summary>
    public static ReleasePackageManifest ReadManifest(string archivePath)
    {
        using ZipArchive zip = ZipFile.OpenRead(Path.GetFullPath(archivePath));
        // Unlike VerifyAndExtract, this collects all matches; any count other than one is
        // rejected.
        ZipArchiveEntry[] entries = zip.Entries.Where(entry => string.Equals(NormalizeEntryName(entry.FullName), ReleaseManifestName, StringComparison.Ordinal)).ToArray();
        if (entries.Length != 1 || entries[0].Length is <= 0 or > MaximumReleaseManifestBytes)
        {
            throw new InvalidDataException("The package release manifest is missing or invalid.");
        }

        using Stream input = entries[0].Open();
        byte[] bytes = ReadExactlyBounded(input, checked((int)entries[0].Length), MaximumReleaseManifestBytes);
        try
        {
            return JsonSerializer.Deserialize<ReleasePackageManifest>(bytes, UpdateJson.Strict) ?? throw new InvalidDataException("The package release manifest is empty.");
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException("The package release manifest is invalid.", exception);
        }
    }

    /// <summary>
    /// Re-checks an installed client against its own release-manifest.json. The identity is matched
    /// without a source revision, and then each listed file's length and SHA-256 are compared on
    /// disk. Files on disk that the manifest does not list are not examined.
    /// </summary>
    public static ReleasePackageManifest VerifyInstalledRelease(string installRoot, string expectedVersion, string expectedEnvironment, string expectedServerOrigin)
    {
        installRoot = Path.GetFullPath(installRoot);
        string path = ResolveInside(installRoot, ReleaseManifestName);
        // Rejects a manifest that is reached through a reparse point anywhere between the root and
        // the file.
        if (HasReparsePoint(installRoot, path))
        {
            throw new InvalidDataException("The installed release manifest path is unsafe.");
        }
        var file = new FileInfo(path);
        // The length is read from file metadata before the bytes are loaded.
        if (!file.Exists || file.Length is <= 0 or > MaximumReleaseManifestBytes)
        {
            throw new InvalidDataException("The installed release manifest is unavailable.");
        }

        ReleasePackageManifest release;
        try
        {
            release = JsonSerializer.Deserialize<ReleasePackageManifest>(File.ReadAllBytes(path), UpdateJson.Strict) ?? throw new InvalidDataException("The installed release manifest is empty.");
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException("The installed release manifest is invalid.", exception);
        }
        // Passing null skips the source-revision comparison, although SafeRevision still checks
        // the revision's format.
        ValidateReleaseIdentity(release, expectedVersion, expectedEnvironment, expectedServerOrigin, null);
        foreach (ManagedReleaseFile expected in release.ManagedFiles)
        {
            string candidate = ResolveInside(installRoot, expected.Path);
            // Each listed file gets the same root-containment and reparse-point check as the
            // manifest.
            if (HasReparsePoint(installRoot, candidate))
            {
                throw new InvalidDataException("An installed release path is unsafe.");
            }
            var installed = new FileInfo(candidate);
            // Size is compared before hashing, so a file of the wrong length fails without being
            // read.
            if (!installed.Exists || installed.Length != expected.Size)
            {
                throw new InvalidDataException("The installed client is incomplete.");
            }
            using var input = installed.OpenRead();
            byte[] hash = SHA256.HashData(input);
            if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(expected.Sha256)))
            {
                throw new InvalidDataException("An installed client file failed integrity validation.");
            }
        }
        return release;
    }

    /// <summary>
    /// Accepts only relative paths with forward slashes, at most 180 characters long. Rejecting ':'
    /// blocks drive letters and alternate data streams, and rejecting a leading '/' blocks rooted
    /// paths. For example, lib/core.dll passes while C:/x and /x fail.
    /// </summary>
    public static bool IsSafeRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 180 || value.Contains('\\') || value.Contains(':') || value.StartsWith('/'))
        {
            return false;
        }
        // Split keeps empty segments, so a//b or a trailing slash produces an empty segment, which
        // fails.
        string[] segments = value.Split('/');
        return segments.All(IsSafeWindowsSegment);
    }

    private static bool IsSafeWindowsSegment(string segment)
    {
        // Windows drops trailing spaces and dots when it opens a name, so such a segment could
        // alias another; the listed characters are ones Windows forbids in names.
        if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith(' ') || segment.EndsWith('.') || segment.Any(character => char.IsControl(character) || character is '"' or '*' or '<' or '>' or '?' or '|'))
        {
            return false;
        }
        // Only the part before the first dot is tested, so aux.txt (stem aux) is rejected while
        // auxiliary.txt passes.
        string stem = segment.Split('.', 2)[0];
        return !ReservedWindowsName().IsMatch(stem);
    }

    /// <summary>
    /// Also requires the release's source revision to equal the one in the signed update manifest.
    /// </summary>
    private static void ValidateReleaseManifest(ReleasePackageManifest release, ClientUpdateManifest update, string environment, string origin)
    {
        ValidateReleaseIdentity(release, update.Version, environment, origin, update.SourceRevision);
    }

    /// <summary>
    /// Shared by the package check and the installed check. The schema version 2, the product name
    /// and both executable names must match exactly, using ordinal string equality.
    /// </summary>
    private static void ValidateReleaseIdentity(ReleasePackageManifest release, string expectedVersion, string expectedEnvironment, string expectedServerOrigin, string? expectedSourceRevision)
    {
        // SafeVersion allows exactly three numeric parts without leading zeros, so 1.10.0 passes
        // while 1.02.0 and 1.2 fail. SafeRevision requires 40 lowercase hex characters.
        if (release.SchemaVersion != 2 || release.Product != "Hydra Connect" || release.Version != expectedVersion ||
            release.Environment != expectedEnvironment || release.ServerOrigin != expectedServerOrigin || (expectedSourceRevision is not null && release.SourceRevision != expectedSourceRevision) ||
            !SafeVersion().IsMatch(release.Version) || !SafeRevision().IsMatch(release.SourceRevision) || release.Executable != "Hydra Connect.exe" || release.UpdaterExecutable != "Hydra Connect Updater.exe" ||
            release.ManagedFiles is null || release.ManagedFiles.Count <= 0 || release.ManagedFiles.Count > MaximumManagedFiles)
        {
            throw new InvalidDataException("The release identity is invalid.");
        }

        // The case-insensitive set treats Lib/A.dll and lib/a.dll as a duplicate, just as Windows
        // resolves them to the same file.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ManagedReleaseFile file in release.ManagedFiles)
        {
            if (!IsSafeRelativePath(file.Path) || file.Path.Equals(ReleaseManifestName, StringComparison.OrdinalIgnoreCase) || !paths.Add(file.Path) || file.Size < 0 || !SafeSha256().IsMatch(file.Sha256))
            {
                throw new InvalidDataException("The package managed-file list is invalid.");
            }
            // checked makes an overflowing sum throw OverflowException instead of wrapping. The
            // 512 MiB limit is tested after each file, so the loop stops at the first file that
            // exceeds it.
            total = checked(total + file.Size);
            if (total > MaximumExtractedBytes)
            {
                throw new InvalidDataException("The extracted update package is too large.");
            }
        }
        // Both executables must themselves be listed as managed files, and the lookup ignores
        // case.
        if (!paths.Contains(release.Executable) || !paths.Contains(release.UpdaterExecutable))
        {
            throw new InvalidDataException("The package does not contain its required executables.");
        }
    }

    /// <summary>
    /// Returns true both for a reparse point on the path and for a candidate outside root, and
    /// callers reject on true. It walks down from root one segment at a time, and segments that do
    /// not exist yet are skipped.
    /// </summary>
    private static bool HasReparsePoint(string root, string candidate)
    {
        // Trimming and then appending exactly one separator stops C:\a from matching C:\ab and
        // avoids a doubled separator.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string fullCandidate = Path.GetFullPath(candidate);
        string separator = Path.DirectorySeparatorChar.ToString();
        if (!string.Equals(fullCandidate, fullRoot, StringComparison.OrdinalIgnoreCase) && !fullCandidate.StartsWith(fullRoot + separator, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        try
        {
            string current = fullRoot;
            // The root itself is tested even when the candidate equals root.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
            string tail = Path.GetRelativePath(fullRoot, fullCandidate);
            if (tail == ".")
            {
                return false;
            }
            foreach (string segment in tail.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, segment);
                // Each prefix is checked in order, so for lib/x.dll a reparse point at lib is
                // found before x.dll is looked at.
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return true;
        }
    }

    /// <summary>
    /// Writes one managed file into staging and hashes the same chunks as they are written.
    /// </summary>
    private static void ExtractVerified(ZipArchiveEntry entry, ManagedReleaseFile expected, string stagingRoot)
    {
        // The header length is checked first, but the loop below still counts the bytes that
        // decompression actually produces.
        if (entry.Length != expected.Size)
        {
            throw new InvalidDataException("An update file size does not match the release manifest.");
        }
        string target = ResolveInside(stagingRoot, expected.Path);
        // Parent folders are created before the reparse check, so the walk can inspect every
        // directory component of the target.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (HasReparsePoint(stagingRoot, target))
        {
            throw new InvalidDataException("An update staging path is unsafe.");
        }

        using Stream input = entry.Open();
        using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A 64 KiB buffer means a 150 KiB file is read in three passes of 64, 64 and 22 KiB.
        byte[] buffer = new byte[64 * 1024];
        long written = 0;
        while (true)
        {
            int read = input.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            written = checked(written + read);
            // The test runs before the write, so the chunk that crosses the declared size is never
            // written.
            if (written > expected.Size)
            {
                throw new InvalidDataException("An update file exceeds its declared size.");
            }
            sha256.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
        }
        // A short stream fails the length test, and the digest is compared in constant time with
        // the manifest's hex value.
        if (written != expected.Size || !CryptographicOperations.FixedTimeEquals(sha256.GetHashAndReset(), Convert.FromHexString(expected.Sha256)))
        {
            throw new InvalidDataException("An extracted update file failed verification.");
        }
    }

    /// <summary>
    /// Copies the manifest entry as stored; its size was bounded and its content parsed earlier
    /// from the same entry.
    /// </summary>
    private static void ExtractReleaseManifest(ZipArchiveEntry entry, string stagingRoot)
    {
        string target = ResolveInside(stagingRoot, ReleaseManifestName);
        if (HasReparsePoint(stagingRoot, target))
        {
            throw new InvalidDataException("The update manifest staging path is unsafe.");
        }
        using Stream input = entry.Open();
        using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }

    /// <summary>
    /// Maps a relative path with forward slashes to a full path under root, and throws if the
    /// result lies outside root. For example, root C:\stage with lib/x.dll gives
    /// C:\stage\lib\x.dll.
    /// </summary>
    public static string ResolveInside(string root, string relativePath)
    {
        if (!IsSafeRelativePath(relativePath))
        {
            throw new InvalidDataException("The update path is unsafe.");
        }
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix includes the trailing separator, so a root of C:\stage\ does not accept
        // C:\stage2.
        if (!candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update path escapes its root.");
        }
        return candidate;
    }

    /// <summary>
    /// Reads exactly the declared length and then requires end of stream. A shorter stream makes
    /// ReadExactly throw EndOfStreamException, and a longer one fails the ReadByte test.
    /// </summary>
    private static byte[] ReadExactlyBounded(Stream stream, int expected, int maximum)
    {
        if (expected > maximum)
        {
            throw new InvalidDataException("The update manifest is too large.");
        }
        byte[] buffer = new byte[expected];
        stream.ReadExactly(buffer);
        if (stream.ReadByte() != -1)
        {
            throw new InvalidDataException("The update manifest exceeds its declared size.");
        }
        return buffer;
    }

    /// <summary>
    /// Only converts backslashes; IsSafeRelativePath performs every other path check.
    /// </summary>
    private static string NormalizeEntryName(string value) => value.Replace('\\', '/');

    /// <summary>
    /// Lowercase hex only, so a manifest digest written in uppercase is rejected.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeSha256();
    [GeneratedRegex("^[0-9a-f]{40}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeRevision();
    [GeneratedRegex(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeVersion();
    /// <summary>
    /// Device names that Windows reserves, matched case-insensitively against a segment's stem.
    /// </summary>
    [GeneratedRegex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ReservedWindowsName();
}

/*
 * Finds the application's log directory, either from a fixed path or by deriving it again whenever
 * the reported executable path changes. It serves listings and tail previews of text-like files
 * inside that directory. Export runs as three calls in order: ReadLatestDaily snapshots the newest
 * daily .txt, SanitizeExport decodes it strictly and returns either the same bytes or re-encoded
 * sanitized bytes, and CompressExport packs them into a single-entry zip under a byte cap. Every
 * file access resolves names through ResolveFile, which keeps paths under the root and refuses
 * reparse points. Export also checks the final path of the opened handle.
 */
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;
using dorvefen.hydra_connect.Contracts;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace dorvefen.hydra_connect.Agent.Hydra;

public sealed record HydraDailyLog(
    string FileName,
    DateTimeOffset LastWriteUtc,
    DateTimeOffset CapturedUtc,
    byte[] Bytes);

public sealed class HydraLogExportException : IOException
{
    /// <summary>
    /// The code string is both the message and Code, for example too_large or read_failed.
    /// </summary>
    public HydraLogExportException(string code) : base(code) => Code = code;
    public string Code { get; }
}

public sealed class HydraLogSource : IHydraLogSource, IHydraDailyLogExporter
{
    /// <summary>
    /// A preview reads at most the last 512 KiB of a file.
    /// </summary>
    private const int MaximumReadBytes = 524288;
    /// <summary>
    /// The empty string admits extensionless files; List then drops the phoenix markers among them.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { "", ".txt", ".log", ".json", ".jsonl", ".csv" };
    /// <summary>
    /// Listing skips symlinks and junctions outright, skips unreadable folders instead of throwing,
    /// and goes at most 8 levels below the root.
    /// </summary>
    private static readonly EnumerationOptions Enumeration = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        MaxRecursionDepth = 8
    };

    private readonly string? _configuredRootPath;
    private readonly Func<string?>? _hydraExecutablePathProvider;
    private readonly object _rootSync = new();
    /// <summary>
    /// This field and _detectedRootPath form one cached pair, and they are only touched under
    /// _rootSync.
    /// </summary>
    private string? _lastExecutablePath;
    private string? _detectedRootPath;

    public HydraLogSource(string? rootPath = null)
    {
        // A blank path leaves the source permanently unavailable, because no provider is set.
        _configuredRootPath = string.IsNullOrWhiteSpace(rootPath) ? null : Path.GetFullPath(rootPath);
    }

    public HydraLogSource(Func<string?> hydraExecutablePathProvider)
    {
        _hydraExecutablePathProvider = hydraExecutablePathProvider ?? throw new ArgumentNullException(nameof(hydraExecutablePathProvider));
    }

    public string? RootPath
    {
        get
        {
            // A configured root always wins and is never re-detected.
            if (_configuredRootPath is not null) return _configuredRootPath;
            if (_hydraExecutablePathProvider is null) return null;
            lock (_rootSync)
            {
                var executablePath = _hydraExecutablePathProvider();
                // The provider runs on every access. The resolver runs again only when the
                // executable path changes (compared case-insensitively), when nothing was found
                // yet, or when the cached directory has disappeared.
                if (!string.Equals(_lastExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase) ||
                    _detectedRootPath is null ||
                    !Directory.Exists(_detectedRootPath))
                {
                    _lastExecutablePath = executablePath;
                    _detectedRootPath = HydraLogDirectoryResolver.ResolveFromExecutable(executablePath);
                }
                return _detectedRootPath;
            }
        }
    }
    /// <summary>
    /// Reads RootPath twice, so the provider is called twice per check.
    /// </summary>
    public bool IsAvailable => RootPath is not null && Directory.Exists(RootPath);

    public IReadOnlyList<HydraLogFile> List(int limit)
    {
        if (limit is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(limit));
        if (!IsAvailable) return Array.Empty<HydraLogFile>();
        var root = RootPath!;
        // Everything is enumerated before sorting. Newest write time comes first, and ties are
        // ordered by full path so the order stays stable.
        return Directory.EnumerateFiles(root, "*", Enumeration)
            .Where(path => IsSupportedTextFile(path) && !IsPhoenixMarker(path))
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ThenBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(file => new HydraLogFile(
                NormalizeRelativePath(Path.GetRelativePath(root, file.FullName)),
                file.Length,
                file.LastWriteTimeUtc))
            .ToArray();
    }

    public HydraLogContent Read(string relativePath, int tailLines, int maximumCharacters)
    {
        if (tailLines is < 1 or > 2000) throw new ArgumentOutOfRangeException(nameof(tailLines));
        if (maximumCharacters is < 256 or > 200_000) throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        var path = ResolveFile(relativePath);
        var info = new FileInfo(path);
        // For a 2,000,000-byte file, size is 524,288 and skipped is 1,475,712, so only the tail is
        // read.
        var size = (int)Math.Min(info.Length, MaximumReadBytes);
        var skipped = Math.Max(0, info.Length - size);
        var bytes = new byte[size];
        // The share flags let the application keep writing, renaming or deleting while the preview
        // reads.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 16384, FileOptions.SequentialScan))
        {
            stream.Seek(skipped, SeekOrigin.Begin);
            stream.ReadExactly(bytes);
        }
        // Logs are operational text. A NUL means binary content.
        if (bytes.AsSpan().Contains((byte)0)) throw new ArgumentException("The selected HYDRA log is not a text file.", nameof(relativePath));
        var text = Encoding.UTF8.GetString(bytes);
        if (skipped > 0)
        {
            // When the head was cut, the first, probably partial line is dropped. A window with no
            // newline at all yields no content.
            var firstNewLine = text.IndexOf('\n');
            text = firstNewLine >= 0 ? text[(firstNewLine + 1)..] : string.Empty;
        }
        // A trailing newline leaves a final empty element, and that element counts against
        // tailLines.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var selected = lines.TakeLast(tailLines).ToArray();
        var content = string.Join('\n', selected);
        var truncated = skipped > 0 || lines.Length > selected.Length;
        if (content.Length > maximumCharacters)
        {
            // Keeps the last maximumCharacters characters, then drops up to the first newline. A
            // single line longer than the limit is returned cut at its start.
            content = content[^maximumCharacters..];
            var firstNewLine = content.IndexOf('\n');
            content = firstNewLine >= 0 ? content[(firstNewLine + 1)..] : content;
            truncated = true;
        }
        // The line count is the number of newlines plus one, and 0 for empty content.
        return new HydraLogContent(
            NormalizeRelativePath(Path.GetRelativePath(RootPath!, path)),
            info.Length,
            info.LastWriteTimeUtc,
            string.IsNullOrEmpty(content) ? 0 : content.Count(character => character == '\n') + 1,
            truncated,
            content);
    }

    public HydraDailyLog ReadLatestDaily(int maximumBytes, CancellationToken token)
    {
        // The accepted range is 1 byte to 64 MiB.
        if (maximumBytes <= 0 || maximumBytes > HydraLogExport.MaximumSourceBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        var root = RootPath;
        if (root is null || !Directory.Exists(root)) throw new HydraLogExportException("log_unavailable");
        // Select by file name only and never inspect file bodies to discover a newer date.
        var fileName = Directory.EnumerateFiles(root, "*.txt", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(name => name is not null && HydraLogExport.IsDailyFile(name))
            .OrderDescending(StringComparer.Ordinal)
            .FirstOrDefault() ?? throw new HydraLogExportException("no_daily_log");
        token.ThrowIfCancellationRequested();
        // Do not trust the lexically selected directory. Resolve every component and
        // require the exact readable regular file before returning bytes.
        var path = ResolveFile(fileName);
        // This check walks every ancestor up to the volume root, whereas ResolveFile stops at the
        // log root.
        EnsureNoExportReparsePoint(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan);
        // The open handle's final path must equal the resolved path, so a swap between the checks
        // and the open is rejected.
        VerifyOpenedExportPath(stream.SafeFileHandle, path);
        // Length is taken from the open handle, not from an earlier lookup.
        var length = stream.Length;
        if (length > maximumBytes) throw new HydraLogExportException("too_large");
        var lastWrite = File.GetLastWriteTimeUtc(stream.SafeFileHandle);
        // The capture time is taken before the bytes are read.
        var captured = DateTimeOffset.UtcNow;
        // The cast cannot overflow, because length is at most maximumBytes, which is at most 64
        // MiB.
        var bytes = ReadExportSnapshot(stream, checked((int)length), token);
        return new HydraDailyLog(fileName, lastWrite, captured, bytes);
    }

    /// <summary>
    /// Reads exactly the requested number of bytes; a short read means the latest daily
    /// file changed during export and is rejected rather than shipped as a partial one.
    /// </summary>
    internal static byte[] ReadExportSnapshot(Stream stream, int length, CancellationToken token)
    {
        var bytes = new byte[length];
        try
        {
            var offset = 0;
            while (offset < length)
            {
                token.ThrowIfCancellationRequested();
                // Reads in chunks of up to 64 KiB and checks cancellation before each one.
                var count = stream.Read(bytes, offset, Math.Min(65536, length - offset));
                // Zero bytes before the full length means the file shrank after its length was
                // taken.
                if (count == 0) throw new HydraLogExportException("read_failed");
                offset += count;
            }
            return bytes;
        }
        catch
        {
            // Any failure, cancellation included, wipes the partial copy before rethrowing.
            Array.Clear(bytes);
            throw;
        }
    }

    /// <summary>Authorizes log text only after byte, encoding and secret checks succeed.</summary>
    internal static byte[] SanitizeExport(byte[] bytes, int maximumBytes, params string[] secrets)
    {
        // Reject an over-limit source before UTF-8 conversion or .NET string allocation.
        if (bytes.Length > maximumBytes) throw new HydraLogExportException("too_large");
        // Strict decoding makes invalid bytes throw, which is reported as not_text.
        Encoding encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        var encodingPreambleLength = 0;
        // Uses the UTF-8 and UTF-16 byte order marks. Without a mark, the text must be valid
        // UTF-8.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            encodingPreambleLength = 3;
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            // Little-endian UTF-16 that emits no mark and throws on invalid input.
            encoding = new UnicodeEncoding(false, false, true);
            encodingPreambleLength = 2;
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            encoding = new UnicodeEncoding(true, false, true);
            encodingPreambleLength = 2;
        }
        string text;
        // Decoding starts after the mark, so the mark never reaches the sanitizer.
        try { text = encoding.GetString(bytes, encodingPreambleLength, bytes.Length - encodingPreambleLength); }
        catch (DecoderFallbackException) { throw new HydraLogExportException("not_text"); }
        if (text.Contains('\0')) throw new HydraLogExportException("not_text");
        // Unchanged text keeps its inspected bytes; edited text is freshly encoded.
        var sanitized = HydraLogSanitizer.Sanitize(text, secrets);
        // String equality compares values, so when nothing changed the original array, mark
        // included, is returned.
        if (sanitized == text) return bytes;
        // Preserve the evaluated byte order and byte order mark across the replacement.
        var sanitizedLength = encoding.GetByteCount(sanitized) + encodingPreambleLength;
        if (sanitizedLength > maximumBytes)
            throw new HydraLogExportException("too_large");
        var result = new byte[sanitizedLength];
        // Copies the original mark bytes so the byte order is kept.
        bytes.AsSpan(0, encodingPreambleLength).CopyTo(result);
        encoding.GetBytes(sanitized.AsSpan(), result.AsSpan(encodingPreambleLength));
        return result;
    }

    /// <summary>
    /// The backing array is allocated at the cap. Every write path checks Position plus count
    /// against it, so the archive can never outgrow the cap.
    /// </summary>
    private sealed class BoundedZipStream : MemoryStream
    {
        private readonly int _maximum;
        private readonly CancellationToken _token;
        public BoundedZipStream(int maximum, CancellationToken token) : base(maximum)
        { _maximum = maximum; _token = token; }

        private void Check(int count)
        {
            _token.ThrowIfCancellationRequested();
            // At Position 1000 with a cap of 1024, a 30-byte write throws.
            if (Position + count > _maximum) throw new HydraLogExportException("compressed_too_large");
        }

        public override void Write(byte[] buffer, int offset, int count)
        { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer)
        { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value)
        { Check(1); base.WriteByte(value); }
        public override void SetLength(long value)
        { if (value > _maximum) throw new HydraLogExportException("compressed_too_large"); base.SetLength(value); }
    }
    internal static byte[] CompressExport(HydraDailyLog file, byte[] sanitized, int maximumBytes,
        CancellationToken token)
    {
        // The entry name must still pass the daily-file check.
        if (!HydraLogExport.IsDailyFile(file.FileName)) throw new HydraLogExportException("read_failed");
        if (sanitized.Length > HydraLogExport.MaximumSourceBytes) throw new HydraLogExportException("source_too_large");
        if (maximumBytes is <= 0 or > HydraLogExport.MaximumArchiveBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        using var buffer = new BoundedZipStream(maximumBytes, token);
        try
        {
            // leaveOpen keeps the buffer readable after the archive is disposed. Disposal writes
            // the central directory through the same bounded writes, so the cap covers the
            // finished archive.
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                var entry = archive.CreateEntry(file.FileName, CompressionLevel.Optimal);
                // Zip timestamps span 1980 to 2107, so a write time outside that range becomes
                // midnight UTC on 1 January 1980.
                entry.LastWriteTime = file.LastWriteUtc.ToUniversalTime() is var t &&
                    t.Year is >= 1980 and <= 2107
                    ? t
                    : new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                // Write in 64 KiB chunks and observe cancellation between them.
                for (var offset = 0; offset < sanitized.Length; offset += 65536)
                {
                    token.ThrowIfCancellationRequested();
                    stream.Write(sanitized.AsSpan(offset, Math.Min(65536, sanitized.Length - offset)));
                }
            }
            token.ThrowIfCancellationRequested();
            // ToArray hands out a copy, and the finally block clears the stream's backing array on
            // success and failure alike.
            return buffer.ToArray();
        }
        finally { Array.Clear(buffer.GetBuffer()); }
    }

    /// <summary>
    /// With flags 0 this returns the normalized drive-letter path with a \\?\ prefix.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,
        StringBuilder path, uint length, uint flags);

    private static void EnsureNoExportReparsePoint(string path)
    {
        // Climbs from the file to its directory and then through each parent up to the drive root.
        // A reparse attribute at any level fails the export.
        for (FileSystemInfo? entry = new FileInfo(path); entry is not null;
            entry = entry is FileInfo file ? file.Directory : ((DirectoryInfo)entry).Parent)
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new HydraLogExportException("read_failed");
        }
    }

    private static void VerifyOpenedExportPath(SafeFileHandle handle, string expectedPath)
    {
        var builder = new StringBuilder(32768);
        // The result is 0 on failure, or the required size when the buffer is too small. Both
        // cases are rejected below.
        var length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        var actual = builder.ToString();
        // GetFinalPathName returns device namespace paths. Compare their canonical
        // ordinary path and reject a handle that escaped the expected file.
        if (actual.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            actual = @"\\" + actual[8..];
        else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
            actual = actual[4..];
        // For example, \\?\UNC\server\share\a.txt has already become \\server\share\a.txt before
        // this comparison.
        if (length == 0 || length >= builder.Capacity ||
            !string.Equals(actual, expectedPath, StringComparison.OrdinalIgnoreCase))
            throw new HydraLogExportException("read_failed");
    }

    private string ResolveFile(string relativePath)
    {
        if (!IsAvailable) throw new IOException("HYDRA log directory is unavailable. Start HYDRA so the connector can detect its installation.");
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) throw new ArgumentException("path must be a non-empty relative HYDRA log path.", nameof(relativePath));
        var root = RootPath!;
        // The trailing separator stops a root such as C:\logs from matching C:\logs2\a.txt.
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath collapses .. segments before the prefix check.
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        // Reject path traversal and sibling-prefix tricks before exposing contents.
        if (!candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("path must stay inside the configured HYDRA log directory.", nameof(relativePath));
        if (!IsSupportedTextFile(candidate)) throw new ArgumentException("Unsupported HYDRA log file type.", nameof(relativePath));
        // Runs after the root check, so it only ever walks directories inside the root.
        EnsureNoNestedReparsePoint(root, candidate);
        // A directory with a log-like name also fails here.
        if (!File.Exists(candidate)) throw new FileNotFoundException("HYDRA log file was not found.", relativePath);
        return candidate;
    }

    private static void EnsureNoNestedReparsePoint(string root, string fullPath)
    {
        // Checks only the directories strictly between the file and the root, not the root itself.
        for (var parent = Directory.GetParent(fullPath); parent is not null && !string.Equals(parent.FullName, root, StringComparison.OrdinalIgnoreCase); parent = parent.Parent)
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("HYDRA log paths through reparse points are not allowed.");
        // Guards against the file itself being a link.
        if (File.Exists(fullPath) && (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            throw new ArgumentException("HYDRA log files cannot be reparse points.");
    }

    private static bool IsSupportedTextFile(string path)
    {
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    private static bool IsPhoenixMarker(string path)
    {
        // A file matches when it has no extension and its name is phoenix followed only by digits,
        // so phoenix and phoenix12 are hidden but phoenixA is listed.
        if (!string.IsNullOrEmpty(Path.GetExtension(path))) return false;
        var name = Path.GetFileName(path);
        return name.StartsWith("phoenix", StringComparison.OrdinalIgnoreCase) &&
            name["phoenix".Length..].All(char.IsDigit);
    }

    private static string NormalizeRelativePath(string path)
    {
        // Reported paths always use forward slashes.
        return path.Replace(Path.DirectorySeparatorChar, '/');
    }
}

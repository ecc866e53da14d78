/*
 * Downloads nothing on its own in the shown members: ResolveAsync gates on an install marker file
 * and a bypass environment variable, then hands an HTTP client with redirects disabled to
 * ResolveCoreAsync. The remaining helpers prepare a release: extract a zip or gzipped tar under
 * strict path and size limits, verify every file against a hashed SHA256SUMS inventory, confirm
 * the required executables exist, and run a version check. Start launches the chosen Packager
 * executable with tool paths remapped into the version directory. Every child process gets the
 * bypass variable set to "1", so it does not start its own update resolution.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Formats.Tar;
using System.Net.Http;
using System.Security.Cryptography;

namespace MisaVex.Packager.Shared;

public static partial class PackagerUpdater
{
    private const string Feed = "https://api.updates.example/api/v1/packager-updates";
    private sealed record InstallMarker(string Runtime, string Flavor);
    public const string BypassVariable = "MISAVEX_PACKAGER_UPDATE_CHECKED";
    public static string Version => typeof(PackagerUpdater).Assembly.GetName().Version?.ToString() ?? "unknown";
    public static bool IsInstalled => File.Exists(Path.Combine(AppContext.BaseDirectory, "packager-install.json"));

    public static async Task<string?> ResolveAsync(string version, PackagerDiagnosticLog log, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Returns null without any network work when no packager-install.json sits next to the
        // assembly, or when this process was itself launched by Start or CheckStartupAsync, which
        // set the bypass variable.
        if (!IsInstalled || Environment.GetEnvironmentVariable(BypassVariable) == "1") return null;
        // Redirects are off, so a redirect response reaches the caller as-is instead of being
        // followed; the 15-minute timeout bounds the whole request, including large downloads.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
        return await ResolveCoreAsync(version, log, AppContext.BaseDirectory, PackagerLocalState.UpdateDirectory, http, progress, cancellationToken);
    }

    public static Process Start(string directory, bool desktop, string[] args)
    {
        // The desktop flag selects the desktop executable on any OS; otherwise the CLI name
        // depends on whether the current OS is Windows.
        var executable = Path.Combine(directory, desktop ? "MISAVEX-6.0-Desktop-Packager.exe" : OperatingSystem.IsWindows() ? "misavex-packager-cli.exe" : "misavex-packager");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory };
        for (var index = 0; index < args.Length; index++)
        {
            start.ArgumentList.Add(args[index]);
            // The original argument is added unchanged; only the comparison treats '_' and '-'
            // alike. A tool option given as the last argument has no value, so it is passed
            // through untouched.
            var option = args[index].Replace('_', '-');
            if (option is "--ffmpeg" or "--ffprobe" or "--packager" or "--shaka" && index + 1 < args.Length)
            {
                var candidate = args[++index];
                var fullCandidate = Path.GetFullPath(candidate);
                var candidateInUpdate = Path.Combine(directory, Path.GetFileName(fullCandidate));
                // A tool path whose parent is exactly the install root is swapped for the
                // same-named file in the version directory when that file exists, e.g.
                // InstallRoot/ffmpeg becomes directory/ffmpeg; paths anywhere else are kept.
                if (Path.GetDirectoryName(fullCandidate) == PackagerLocalState.InstallRoot.TrimEnd(Path.DirectorySeparatorChar) && File.Exists(candidateInUpdate)) candidate = candidateInUpdate;
                start.ArgumentList.Add(candidate);
            }
        }
        start.Environment["MISAVEX_PACKAGER_BINARY_ROOT"] = PackagerLocalState.InstallRoot;
        start.Environment["MISAVEX_PACKAGER_INSTALL_ROOT"] = PackagerLocalState.DataDirectory;
        start.Environment[BypassVariable] = "1";
        return Process.Start(start) ?? throw new IOException("Could not start the selected Packager version.");
    }

    /// <summary>
    /// Builds the cache folder name from runtime, flavor, version and the first 12 characters of
    /// the SHA-256 string, so two builds of one version with different hashes get separate folders.
    /// The slice throws if Sha256 is shorter than 12 characters.
    /// </summary>
    private static string VersionDirectory(string cache, PackagerRelease release) => Path.Combine(cache, $"{release.Runtime}-{release.Flavor}-{release.Version}-{release.Sha256[..12]}");

    private static void ValidateTarget(PackagerRelease release, InstallMarker marker)
    {
        if (release.Runtime != marker.Runtime || release.Flavor != marker.Flavor)
            throw new InvalidDataException("Release is for a different platform or package.");
    }

    /// <summary>
    /// Opening with FileShare.None acts as a cross-process lock held for as long as the stream is
    /// open. Attempts 0 to 119 each wait 500 ms after an IOException, about 60 seconds in total;
    /// the IOException from attempt 120 propagates. Cancellation surfaces from Task.Delay.
    /// </summary>
    private static async Task<FileStream> AcquireLockAsync(string path, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 120) { await Task.Delay(500, token); }
        }
    }

    public static async Task ExtractAsync(string archivePath, string directory, bool zip, CancellationToken token)
    {
        Directory.CreateDirectory(directory);
        var total = 0L; var count = 0;
        // Shares count and total with the directory branches below, so the 10,000-entry limit
        // covers files and directories together, and the 2 GiB limit covers the sum of declared
        // file lengths.
        async Task WriteEntryAsync(string name, long length, Stream input)
        {
            if (++count > 10_000 || length < 0 || (total += length) > 2_147_483_648)
                throw new InvalidDataException("Release archive exceeds extraction limits.");
            var path = SafeArchivePath(directory, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew makes a second entry with the same path fail with an IOException instead
            // of overwriting the first.
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
            var buffer = new byte[128 * 1024]; var written = 0L;
            while (true)
            {
                var read = await input.ReadAsync(buffer, token);
                if (read == 0) break;
                written += read;
                // The data must match the declared length exactly: the check here stops overlong
                // streams early, and the check after the loop rejects short ones.
                if (written > length) throw new InvalidDataException("Archive entry exceeds its declared size.");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
            if (output.Length != length) throw new InvalidDataException("Archive entry length mismatch.");
        }
        if (zip)
        {
            using var archive = ZipFile.OpenRead(archivePath);
            foreach (var entry in archive.Entries)
            {
                // The upper 16 bits of the zip external attributes hold the Unix mode, and type
                // bits 0xA000 mark a symbolic link.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Archive links are not allowed.");
                if (entry.FullName.EndsWith('/')) { if (++count > 10_000) throw new InvalidDataException("Too many archive entries."); Directory.CreateDirectory(SafeArchivePath(directory, entry.FullName.TrimEnd('/'))); continue; }
                await using var input = entry.Open();
                await WriteEntryAsync(entry.FullName, entry.Length, input);
            }
            return;
        }
        await using var file = File.OpenRead(archivePath);
        await using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var archiveReader = new TarReader(gzip, false);
        while (await archiveReader.GetNextEntryAsync(false, token) is { } entry)
        {
            // Strips a leading "./" so names pass SafeArchivePath. A bare "./" root directory
            // entry becomes empty and is skipped below.
            var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
            if (entry.EntryType == TarEntryType.Directory) { if (++count > 10_000) throw new InvalidDataException("Too many archive entries."); if (name.Length > 0) Directory.CreateDirectory(SafeArchivePath(directory, name.TrimEnd('/'))); continue; }
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile) || entry.DataStream is null)
                throw new InvalidDataException("Archive links and special files are not allowed.");
            await WriteEntryAsync(name, entry.Length, entry.DataStream);
            // Masks the tar mode down to owner read/write/execute plus group and other
            // read/execute, dropping write for others and any special bits.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(SafeArchivePath(directory, name), entry.Mode & (UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead));
        }
    }

    public static string SafeArchivePath(string directory, string name)
    {
        // Rejects backslashes, drive colons, rooted names, and any empty, "." or ".." segment.
        // Leading, trailing or doubled slashes produce an empty segment, so "a//b" and "/a" both
        // fail.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\\') || name.Contains(':') || Path.IsPathRooted(name) || name.Split('/').Any(static p => p is "" or "." or "..")) throw new InvalidDataException("Unsafe archive path.");
        // Appending the separator makes the prefix check below exact: a root of "/x/dir" cannot
        // match a path under "/x/dir2".
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, name));
        if (!full.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException("Archive path escapes its installation directory.");
        return full;
    }

    private static async Task VerifyExtractedAsync(string directory, InstallMarker marker, string inventorySha256, CancellationToken token)
    {
        var seen = await VerifyInventoryAsync(directory, inventorySha256, token);
        // Any runtime other than "win-x64" is checked against the Linux file names. The "suite"
        // flavor must also ship the desktop executable.
        var expected = marker.Runtime == "win-x64"
            ? new[] { "misavex-packager-cli.exe", "ffmpeg.exe", "ffprobe.exe", "packager-win-x64.exe" }
            : new[] { "misavex-packager", "ffmpeg", "ffprobe", "packager-linux-x64" };
        if (marker.Flavor == "suite") expected = [.. expected, "MISAVEX-6.0-Desktop-Packager.exe"];
        if (expected.Any(name => !seen.Contains(name))) throw new InvalidDataException("The release is missing required applications or media tools.");
    }

    public static async Task<HashSet<string>> VerifyInventoryAsync(string directory, string inventorySha256, CancellationToken token)
    {
        var entries = await ReadInventoryAsync(directory, inventorySha256, token);
        foreach (var (name, digest) in entries)
        {
            // Each file listed in the inventory is hashed from disk. Files present in the
            // directory but not listed are not checked.
            await using var input = File.OpenRead(SafeArchivePath(directory, name));
            if (Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token)) != digest) throw new InvalidDataException("Release file verification failed: " + name);
        }
        return entries.Keys.ToHashSet(StringComparer.Ordinal);
    }

    public static async Task<Dictionary<string, string>> ReadInventoryAsync(string directory, string inventorySha256, CancellationToken token)
    {
        var path = Path.Combine(directory, "SHA256SUMS.txt");
        await using var inventory = File.OpenRead(path);
        // The inventory file's own hash must match the value supplied by the caller before any
        // line is trusted. The stream is rewound below because hashing consumed it.
        if (Convert.ToHexStringLower(await SHA256.HashDataAsync(inventory, token)) != inventorySha256) throw new InvalidDataException("Release inventory does not match its signed manifest.");
        inventory.Position = 0;
        using var reader = new StreamReader(inventory);
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        while (await reader.ReadLineAsync(token) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Lines follow the sha256sum layout: 64 hex characters, two spaces, then a name of at
            // least one character. Digests are compared as lowercase hex, so uppercase digests
            // never match.
            if (line.Length < 67 || line[64..66] != "  ") throw new InvalidDataException("Invalid release file inventory.");
            // The SafeArchivePath call is made only to reject unsafe names; its result is
            // discarded.
            var name = line[66..].Trim(); SafeArchivePath(directory, name);
            if (!entries.TryAdd(name, line[..64])) throw new InvalidDataException("Duplicate release file.");
        }
        return entries;
    }

    private static async Task CheckStartupAsync(string directory, InstallMarker marker, string version, CancellationToken token)
    {
        var executable = Path.Combine(directory, marker.Runtime == "win-x64" ? "misavex-packager-cli.exe" : "misavex-packager");
        // Sets owner-only permissions on the Linux binaries before running them. Each of these
        // files must already exist.
        if (!OperatingSystem.IsWindows()) foreach (var name in new[] { "misavex-packager", "ffmpeg", "ffprobe", "packager-linux-x64" }) File.SetUnixFileMode(Path.Combine(directory, name), UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        var startup = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        startup.ArgumentList.Add("version");
        startup.Environment[BypassVariable] = "1";
        using var process = Process.Start(startup) ?? throw new IOException("Release startup check failed.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        // If the 20-second timeout or the caller's token fires, the process tree is killed and the
        // exception rethrown.
        try { await Task.WhenAll(stdout, stderr, process.WaitForExitAsync(timeout.Token)); }
        catch { if (!process.HasExited) process.Kill(true); throw; }
        // Succeeds only when the exit code is zero and standard output contains the expected
        // version string as an exact substring.
        if (process.ExitCode != 0 || !(await stdout).Contains(version, StringComparison.Ordinal)) throw new InvalidDataException("The new release failed its startup/version check.");
    }

    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int limit, CancellationToken token)
    {
        using var output = new MemoryStream(); var buffer = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, token); if (read <= 0) break;
            // The limit is checked before writing, so the returned array never exceeds limit
            // bytes.
            if (output.Length + read > limit) throw new InvalidDataException("Update response exceeds its limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}

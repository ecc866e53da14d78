/*
 * Checks a signed feed for a newer Packager release and makes it available as a verified folder in
 * a local cache. The install marker is read first so the signed release can be matched against
 * this installation. The policy is then fetched with a size cap, verified and compared by numeric
 * version. Under a cache lock, an already extracted copy is reused only if it passes the inventory
 * check again. Otherwise the archive is streamed to a temporary file while its size and SHA-256
 * are checked, then extracted, verified, start-tested and finally moved into place.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MisaVex.Packager.Shared;

public static partial class PackagerUpdater
{
    /// <summary>
    /// Reads the signed update policy and returns the directory of a verified newer release, or
    /// null when nothing newer is offered. A null key uses the embedded release key.
    /// </summary>
    internal static async Task<string?> ResolveCoreAsync(string version, PackagerDiagnosticLog log, string installRoot, string cache, HttpClient http, Action<string>? progress, CancellationToken cancellationToken, string? publicKey = null)
    {
        void Report(string message) { log.Write(message); progress?.Invoke(message); }
        // A missing or unreadable marker file throws from the read, and a JSON null literal
        // becomes InvalidDataException.
        var marker = JsonSerializer.Deserialize<InstallMarker>(await File.ReadAllBytesAsync(Path.Combine(installRoot, "packager-install.json"), cancellationToken), PackagerReleaseTrust.Json)
            ?? throw new InvalidDataException("Invalid installation marker.");
        Report("Checking for Packager updates…");
        PackagerUpdatePolicy policy;
        using (var response = await http.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The body goes through ReadBoundedAsync with a limit of 32 * 1024 = 32768 bytes
            // before parsing. Nothing in it is relied on until Verify accepts the signed release.
            policy = JsonSerializer.Deserialize<PackagerUpdatePolicy>(await ReadBoundedAsync(stream, 32 * 1024, cancellationToken), PackagerReleaseTrust.Json)
                ?? throw new InvalidDataException("Empty update policy.");
        }
        // From here on only the verified release is used; Revision and Mode are only logged.
        var release = PackagerReleaseTrust.Verify(policy.Release, publicKey);
        ValidateTarget(release, marker);
        log.Write($"Update policy revision {policy.Revision}, mode {policy.Mode}: {release.Runtime}-{release.Flavor} {release.Version}");
        // Only the numeric part is compared, so a pre-release of the running version is not newer.
        if (!System.Version.TryParse(version.Split('-')[0], out var running) || !System.Version.TryParse(release.Version.Split('-')[0], out var offered)
            || offered <= new Version(running.Major, running.Minor, Math.Max(running.Build, 0)))
            return null;
        Directory.CreateDirectory(cache);
        // The lock is held for the rest of the method, covering the cache check, download and
        // final move.
        await using var updateLock = await AcquireLockAsync(Path.Combine(cache, "update.lock"), cancellationToken);
        var final = VersionDirectory(cache, release);
        if (Directory.Exists(final))
        {
            try
            {
                // A folder left by an earlier run is checked again against the signed inventory
                // hash, because files on disk may have changed since it was verified.
                await VerifyExtractedAsync(final, marker, release.InventorySha256, cancellationToken);
                Report($"Packager {release.Version} is ready.");
                return final;
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                log.Write("Discarding an unverified cached release: " + error.Message);
                // Deleting the rejected copy frees the final path for the download below.
                // Exceptions of other types propagate.
                Directory.Delete(final, true);
            }
        }
        // The format is chosen by a case-sensitive ".zip" suffix on the URL; any other URL is
        // handled as a gzip tar.
        var zip = release.Url.EndsWith(".zip", StringComparison.Ordinal);
        // A random name under the same cache keeps partial work away from final, and the Move at
        // the end renames within that cache folder.
        var temporary = Path.Combine(cache, Guid.NewGuid().ToString("N"));
        var archive = temporary + (zip ? ".zip" : ".tar.gz");
        try
        {
            Report($"Downloading Packager {release.Version}…");
            using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // This only rejects early. A response without Content-Length is still held to
                // release.Bytes by the loop below.
                if (response.Content.Headers.ContentLength is { } length && length != release.Bytes) throw new InvalidDataException("Release archive size does not match its signed manifest.");
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[128 * 1024]; var written = 0L;
                while (await input.ReadAsync(buffer, cancellationToken) is var read and > 0)
                {
                    // The count is updated before hashing or writing, so the download aborts as
                    // soon as the stream runs even 1 byte past the signed size.
                    if ((written += read) > release.Bytes) throw new InvalidDataException("Release archive exceeds its signed size.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                // A short stream fails the size test. The hash is compared as lowercase hex, so a
                // match needs release.Sha256 in lowercase.
                if (written != release.Bytes || Convert.ToHexStringLower(hash.GetHashAndReset()) != release.Sha256) throw new InvalidDataException("Release archive does not match its signed manifest.");
            }
            Report($"Verifying Packager {release.Version}…");
            // Extraction, the inventory check and the startup check all run on the temporary
            // folder, so final appears only after every check has passed.
            await ExtractAsync(archive, temporary, zip, cancellationToken);
            await VerifyExtractedAsync(temporary, marker, release.InventorySha256, cancellationToken);
            await CheckStartupAsync(temporary, marker, release.Version, cancellationToken);
            Directory.Move(temporary, final);
            Report($"Packager {release.Version} is ready.");
            return final;
        }
        finally
        {
            // After a successful Move the temporary folder no longer exists, so only the archive
            // is removed; after a failure both are removed.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
        }
    }
}

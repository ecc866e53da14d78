/*
 * Exercises the shared packager library: signed release records, content identifiers,
 * progress-line parsing, the PDF command template, the diagnostic log, archive extraction,
 * inventory digests and the update resolver. Sign and ZipWithInventory are internal so the player
 * tests reuse the same key, envelope and archive layout. Sign produces base64 JSON plus a PSS
 * signature. ZipWithInventory produces a zip together with the digest of its SHA256SUMS.txt. The
 * resolver test wires these together through an HttpClient built on TestHttp, which is given a map
 * from URL to response body.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MisaVex.Packager.Shared;

namespace MisaVex.Tests;

public class PackagerTests
{
    /// <summary>
    /// One 2048-bit key is used by every call to Sign that gives no key, and its
    /// SubjectPublicKeyInfo PEM is passed as the trusted key, so anything signed by another RSA
    /// instance must be refused.
    /// </summary>
    internal static readonly RSA TestKey = RSA.Create(2048);
    internal static string TestPublicKey => TestKey.ExportSubjectPublicKeyInfoPem();

    internal static SignedPackagerRelease Sign(object value, RSA? key = null)
    {
        // The payload is serialized with the same JSON options the verifier uses, so field names
        // match what it parses; the signature covers these exact bytes, and both are base64
        // encoded into the envelope.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, PackagerReleaseTrust.Json);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String((key ?? TestKey).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    /// <summary>
    /// Each call makes a fresh, uniquely named directory under the temp folder, so tests never
    /// share caches or logs; nothing here deletes them.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("misavex-").FullName;

    /// <summary>
    /// Builds a valid linux-x64 cli 1.3.0 release. Any sha not exactly 64 characters long falls
    /// back to 64 'a' characters so the digest shape passes; the inventory digest stays 64 'b'
    /// characters until a test replaces it.
    /// </summary>
    static PackagerRelease Release(string sha = "", long bytes = 10) => new(1, "1.3.0", "linux-x64", "cli",
        "https://release-cdn.example/packager/misavex-packager-linux-x64-cli-1.3.0.zip", bytes,
        sha.Length == 64 ? sha : new string('a', 64), DateTimeOffset.UtcNow, new string('b', 64));

    [Fact]
    public void ReleaseTrustVerifiesSignatureThenFields()
    {
        var release = Release();
        // Verifying the signed copy must give back a record equal to the original, so every field
        // survives serialization.
        Assert.Equal(release, PackagerReleaseTrust.Verify(Sign(release), TestPublicKey));
        using var other = RSA.Create(2048);
        // The same payload is signed by a different key, so the signature check alone must reject
        // it.
        Assert.Throws<InvalidDataException>(() => PackagerReleaseTrust.Verify(Sign(release, other), TestPublicKey));
        // The signature is valid here, so this rejection can only come from the field checks on
        // the URL.
        Assert.Throws<InvalidDataException>(() => PackagerReleaseTrust.Verify(Sign(release with { Url = "https://evil.example/p.zip" }), TestPublicKey));
        // Validate applies the field rules on their own: an unknown flavor, uppercase hex in the
        // digest and a two-part version are each refused.
        Assert.Throws<InvalidDataException>(() => PackagerReleaseTrust.Validate(release with { Flavor = "suite" }));
        Assert.Throws<InvalidDataException>(() => PackagerReleaseTrust.Validate(release with { Sha256 = new string('A', 64) }));
        Assert.Throws<InvalidDataException>(() => PackagerReleaseTrust.Validate(release with { Version = "1.3" }));
        // Prerelease suffixes are allowed, and so is a .tar.gz URL; Release().Url ends in ".zip",
        // so [..^4] strips those four characters before ".tar.gz" is appended.
        PackagerReleaseTrust.Validate(release with { Version = "1.3.0-rc.1", Url = release.Url[..^4] + ".tar.gz" });
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", PackagerReleaseTrust.PublicKey);
    }

    [Fact]
    public void ContentIdentifierKeepsSafeTitlesAndHashesOthers()
    {
        // A name made only of allowed characters is kept as is, after the surrounding whitespace
        // is trimmed.
        Assert.Equal("Movie_1.mp4", ContentIdentifier.FromName("  Movie_1.mp4 "));
        // Here the expected result turns each run of spaces and brackets into one hyphen, drops
        // the trailing one and appends a 12-hex-digit hash.
        Assert.Matches("^My-Movie-2024-[0-9a-f]{12}$", ContentIdentifier.FromName("My Movie (2024)"));
        // With no usable characters left, the prefix becomes "video".
        Assert.Matches("^video-[0-9a-f]{12}$", ContentIdentifier.FromName("日本"));
        // The hash is taken from the original name, so names that differ only in spacing still get
        // distinct identifiers.
        Assert.NotEqual(ContentIdentifier.FromName("a b"), ContentIdentifier.FromName("a  b"));
        // A 300-character name must be cut to at most 128 characters.
        Assert.True(ContentIdentifier.FromName(new string('x', 300)).Length <= 128);
        // Whitespace-only input is an argument error rather than a hashed fallback.
        Assert.Throws<ArgumentException>(() => ContentIdentifier.FromName(" "));
    }

    [Fact]
    public void ProgressLinesParse()
    {
        // A JSON object with an integer percent fills all four fields and is marked structured.
        Assert.Equal(new PackagerProgressEvent("Encoding", 42, "encode", "progress", true),
            PackagerProgressEventParser.Parse("""{"message":"Encoding","percent":42,"phase":"encode","type":"progress"}"""));
        // A fractional percent is not taken as a percent and is left null.
        Assert.Null(PackagerProgressEventParser.Parse("""{"message":"x","percent":42.5}""").Percent);
        // Without a message field, the raw line becomes the message.
        Assert.Equal("""{"percent":1}""", PackagerProgressEventParser.Parse("""{"percent":1}""").Message);
        // Input that is not a JSON object, such as a bare number or broken JSON, is reported as
        // unstructured.
        Assert.False(PackagerProgressEventParser.Parse("42").IsStructured);
        Assert.False(PackagerProgressEventParser.Parse("plain {").IsStructured);
    }

    [Fact]
    public void PdfDesktopTemplateLines()
    {
        // Splitting on Environment.NewLine shows the template holds one argument per line, with
        // brace placeholders left for the caller to fill.
        var lines = PdfDesktopTemplate.Build("https://s", "p", "app", false).Split(Environment.NewLine);
        Assert.Equal(["package", "--content-kind pdf", "--server \"https://s\"", "--profile \"p\"", "--application-id \"app\"",
            "--content_id \"{content_id}\"", "--content_title \"{title}\"", "--input_source \"{input}\"", "-o \"{output}\"",
            "--no-upload", "--progress-format ndjson", "--listen-for-cancel"], lines);
        // With upload on, --no-upload gives way to --upload true, and the storage connection id
        // comes last, after the progress and cancel flags.
        Assert.EndsWith("--upload true" + Environment.NewLine + "--progress-format ndjson" + Environment.NewLine + "--listen-for-cancel" + Environment.NewLine + "--storage-connection-id \"s1\"",
            PdfDesktopTemplate.Build("https://s", "p", "app", true, "s1"));
    }

    [Fact]
    public void DiagnosticLogRedactsAndRotates()
    {
        // The logs folder does not exist yet, so the log must create it on first write.
        var path = Path.Combine(Temp(), "logs", "packager.log");
        var log = new PackagerDiagnosticLog(path, "1.2.0");
        // Registered secrets are redacted wherever they appear, in addition to the pattern rules.
        log.RegisterSecrets(["hunter2-long-secret"]);
        // One line covers each redaction case: key=value and key: "value" pairs, a bearer token, a
        // registered secret, a URL query and a 40-character hex run.
        log.Write("password=abc token: \"xyz\" Bearer eyJ.a.b hunter2-long-secret https://h.example/p?sig=1 " + new string('f', 40));
        var text = File.ReadAllText(path);
        Assert.Contains("MISAVEX Packager 1.2.0", text);
        foreach (var secret in new[] { "abc", "xyz", "eyJ", "hunter2", "sig=1", new string('f', 40) }) Assert.DoesNotContain(secret, text);
        // Only the query of the URL is replaced, so the scheme, host and path stay readable.
        Assert.Contains("https://h.example/p?[REDACTED]", text);
        // This query survives untouched while the one above was replaced, so query redaction
        // depends on the query's content, not merely on a '?'.
        Assert.Equal("https://portal.example/console/usage-billing?upgradeHosting=1.", log.Redact("https://portal.example/console/usage-billing?upgradeHosting=1."));
        // The file is grown to 16 MiB in place, so the next write finds it at the rotation size.
        using (var file = File.OpenWrite(path)) file.SetLength(16 * 1024 * 1024);
        log.Write("after rotation");
        // Rotation moves the full file to ".1" unchanged and starts a fresh log at the original
        // path.
        Assert.Equal(16 * 1024 * 1024, new FileInfo(path + ".1").Length);
        Assert.Contains("after rotation", File.ReadAllText(path));
        // Text with no non-blank line falls back to a fixed message.
        Assert.Equal("Packaging failed.", PackagerDiagnosticLog.Summary("\n\n"));
        // Only the first line is kept, cut to 320 characters plus an ellipsis: 400 x's become 320
        // x's and "…".
        Assert.Equal(new string('x', 320) + "…", PackagerDiagnosticLog.Summary(new string('x', 400) + "\nsecond"));
    }

    [Fact]
    public async Task ExtractAcceptsZipAndTarAndRefusesUnsafeEntries()
    {
        var root = Temp();
        var zip = Path.Combine(root, "a.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("bin/tool").Open());
            writer.Write("tool");
        }
        // The zip entry under a subfolder lands at the same relative path under the target.
        await PackagerUpdater.ExtractAsync(zip, Path.Combine(root, "zip"), true, default);
        Assert.Equal("tool", File.ReadAllText(Path.Combine(root, "zip", "bin", "tool")));

        // The tar writer is disposed before the gzip stream it wraps, so the archive is complete
        // on disk before it is read.
        async Task<string> Tar(params TarEntry[] entries)
        {
            var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tar.gz");
            await using (var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest))
            await using (var tar = new TarWriter(gzip))
                foreach (var entry in entries) await tar.WriteEntryAsync(entry);
            return path;
        }
        // A regular file with mode 0777 plus set-user-ID; its leading "./" must be accepted.
        var file = new PaxTarEntry(TarEntryType.RegularFile, "./run.sh") { DataStream = new MemoryStream("hi"u8.ToArray()), Mode = (UnixFileMode)0b111_111_111 | UnixFileMode.SetUser };
        await PackagerUpdater.ExtractAsync(await Tar(file), Path.Combine(root, "tar"), false, default);
        // Extraction keeps the execute bits but drops group and other write and the set-user-ID
        // bit, giving 0755.
        Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(Path.Combine(root, "tar", "run.sh")));
        // A symbolic link that points outside the target is refused.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await PackagerUpdater.ExtractAsync(
            await Tar(new PaxTarEntry(TarEntryType.SymbolicLink, "link") { LinkName = "/etc/passwd" }), Path.Combine(root, "link"), false, default));
        // An entry that climbs out of the target with ".." is refused.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await PackagerUpdater.ExtractAsync(
            await Tar(new PaxTarEntry(TarEntryType.RegularFile, "../escape") { DataStream = new MemoryStream([1]) }), Path.Combine(root, "escape"), false, default));
        // SafeArchivePath also rejects rooted paths, backslashes, empty segments, drive-style
        // colons and a bare ".".
        foreach (var name in new[] { "/abs", "a\\b", "a//b", "c:x", "." }) Assert.Throws<InvalidDataException>(() => PackagerUpdater.SafeArchivePath(root, name));
    }

    [Fact]
    public async Task InventoryMustMatchItsDigestAndFiles()
    {
        var folder = Temp();
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        // Each inventory line is a lowercase hex SHA-256, two spaces, a file name and a newline,
        // the layout sha256sum writes.
        var line = Convert.ToHexStringLower(SHA256.HashData("a"u8)) + "  a.txt\n";
        File.WriteAllText(Path.Combine(folder, "SHA256SUMS.txt"), line);
        // The expected digest covers the inventory file's UTF-8 bytes, so any change to the list
        // itself is caught.
        var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(line)));
        // On success, the listed file names are returned.
        Assert.Equal(["a.txt"], await PackagerUpdater.VerifyInventoryAsync(folder, digest, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => PackagerUpdater.VerifyInventoryAsync(folder, new string('0', 64), default));
        // Changing a listed file breaks its per-file hash even though the inventory digest still
        // matches.
        File.WriteAllText(Path.Combine(folder, "a.txt"), "b");
        await Assert.ThrowsAsync<InvalidDataException>(() => PackagerUpdater.VerifyInventoryAsync(folder, digest, default));
        File.WriteAllText(Path.Combine(folder, "SHA256SUMS.txt"), line + line);
        // A duplicated line is refused even with a matching digest, and ReadInventoryAsync alone
        // catches it, so duplicates are rejected while the list is read.
        await Assert.ThrowsAsync<InvalidDataException>(() => PackagerUpdater.ReadInventoryAsync(folder, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(line + line))), default));
    }

    /// <summary>
    /// A linux-x64 cli release whose misavex-packager prints its version, as a zip.
    /// </summary>
    static (byte[] Archive, string InventorySha256) ReleaseArchive(string version)
    {
        var folder = Temp();
        File.WriteAllText(Path.Combine(folder, "misavex-packager"), $"#!/bin/sh\necho misavex-packager {version}\n");
        // Each companion tool is a minimal shell script; what matters is that it is present and
        // listed with its hash.
        foreach (var tool in new[] { "ffmpeg", "ffprobe", "packager-linux-x64" }) File.WriteAllText(Path.Combine(folder, tool), "#!/bin/sh\n");
        return ZipWithInventory(folder);
    }

    /// <summary>
    /// Writes the folder's SHA256SUMS.txt, zips the folder and answers the zip and the inventory's
    /// digest.
    /// </summary>
    internal static (byte[] Archive, string InventorySha256) ZipWithInventory(string folder)
    {
        // Files are hashed in sorted name order, so the inventory and its digest are stable;
        // SHA256SUMS.txt is written after the listing is built, so it never lists itself.
        var inventory = string.Concat(Directory.GetFiles(folder).Order().Select(file =>
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))) + "  " + Path.GetFileName(file) + "\n"));
        File.WriteAllText(Path.Combine(folder, "SHA256SUMS.txt"), inventory);
        // The zip is placed beside the folder rather than inside it, so CreateFromDirectory does
        // not pick it up.
        var zip = folder + ".zip";
        ZipFile.CreateFromDirectory(folder, zip);
        // The digest is taken over the same UTF-8 text written to disk, which matches how the
        // inventory test computes its expected digest.
        return (File.ReadAllBytes(zip), Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(inventory))));
    }

    [Fact]
    public async Task ResolveInstallsANewerSignedReleaseAndRefusesOthers()
    {
        var install = Temp();
        // Marks the install as linux-x64 cli; the last assertion shows a signed release for
        // another runtime and flavor is refused.
        File.WriteAllText(Path.Combine(install, "packager-install.json"), """{"runtime":"linux-x64","flavor":"cli"}""");
        var (archive, inventory) = ReleaseArchive("1.3.0");
        // The signed release carries the real archive hash, length and inventory digest, so a
        // download passes only if it is served byte for byte.
        var release = Release(Convert.ToHexStringLower(SHA256.HashData(archive)), archive.Length) with { InventorySha256 = inventory };
        // Each call builds a fresh client that serves the policy at the update endpoint and the
        // body at the release URL; the current version defaults to 1.2.0.
        async Task<string?> Resolve(PackagerUpdatePolicy policy, byte[] body, string cache, string version = "1.2.0")
        {
            using var http = new HttpClient(new TestHttp(new()
            {
                ["https://api.updates.example/api/v1/packager-updates"] = JsonSerializer.SerializeToUtf8Bytes(policy, PackagerReleaseTrust.Json),
                [release.Url] = body,
            }));
            return await PackagerUpdater.ResolveCoreAsync(version, new PackagerDiagnosticLog(Path.Combine(cache, "log.txt"), version), install, cache, http, null, default, TestPublicKey);
        }
        var cache = Temp();
        var installed = await Resolve(new(3, "required", Sign(release)), archive, cache);
        Assert.NotNull(installed);
        // The install folder is named runtime-flavor-version plus the first 12 characters of the
        // archive's SHA-256.
        Assert.Equal(Path.Combine(cache, "linux-x64-cli-1.3.0-" + release.Sha256[..12]), installed);
        Assert.True(File.Exists(Path.Combine(installed, "misavex-packager")));
        // A verified cached directory is reused.
        Assert.Equal(installed, await Resolve(new(3, "required", Sign(release)), [], cache));
        // When the running version already equals the release, nothing is installed and the result
        // is null.
        Assert.Null(await Resolve(new(3, "required", Sign(release)), archive, Temp(), "1.3.0"));
        using var other = RSA.Create(2048);
        // A policy whose release is signed by another key fails verification.
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(new(3, "required", Sign(release, other)), archive, Temp()));
        var changed = archive.ToArray();
        // Flips one bit 30 bytes from the end; the length still matches, so only the hash check
        // can catch it.
        changed[^30] ^= 1;
        var refused = Temp();
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(new(3, "required", Sign(release)), changed, refused));
        // A refused download must leave no install or staging directory in the cache.
        Assert.Empty(Directory.GetDirectories(refused));
        // A correctly signed release whose runtime and flavor differ from packager-install.json is
        // refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(new(3, "required", Sign(release with { Flavor = "suite", Runtime = "win-x64" })), archive, Temp()));
    }
}

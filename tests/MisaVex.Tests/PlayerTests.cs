/*
 * Tests the Windows player's update channel and its local launch helper. Channel builds a
 * WindowsAppUpdates for a fixed feed; only the current version varies. VerifyManifest and
 * StageAsync are checked with manifests signed by PackagerTests.Sign and payloads packed by
 * PackagerTests.ZipWithInventory, so the player shares the packager's envelope and inventory
 * formats. The launch helper test starts PhpLocalLaunch on a fixed loopback port and probes it
 * over real HTTP. It checks origin, host and input rules and the CORS preflight answers.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MisaVex.Packager.Shared;
using MisaVex.UniversalPlayer;
using MisaVex.UniversalPlayer.Windows;
using MisaVex.WindowsUpdates;

namespace MisaVex.Tests;

public class PlayerTests
{
    const string Feed = "https://developer.vendor.example/downloads/windows-player/updates/win-x64.json";
    /// <summary>
    /// The version of the referenced player assembly is used for the payload and manifest, so one
    /// test can offer a release equal to the current version.
    /// </summary>
    static readonly Version PlayerVersion = typeof(PlayerUpdates).Assembly.GetName().Version!;

    static WindowsAppUpdates Channel(Version current) => new(Feed, "misavex-windows-player", "MisaVex.UniversalPlayer.exe",
        ".player-updates", "windows-player-install.json", "MISAVEX_WINDOWS_PLAYER_INSTALL_ROOT", current, ["MisaVex.PlayReadyRenderer.msix"]);

    /// <summary>
    /// An anonymous object serialized with the trust JSON options; bytes and sha256 come from the
    /// archive itself, so the manifest matches only that exact archive.
    /// </summary>
    static object Manifest(string version, byte[] archive, string inventorySha256) => new
    {
        schemaVersion = 1, product = "misavex-windows-player", runtime = "win-x64", version,
        bytes = (long)archive.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(archive)), inventorySha256,
    };

    [Fact]
    public void ManifestRulesNeedSignatureProductAndReleaseVersion()
    {
        var channel = Channel(new(2026, 12, 1, 1));
        var manifest = Manifest("2026.12.13.2", [1], new string('c', 64));
        // VerifyManifest returns the parsed manifest, whose version is read back here.
        Assert.Equal("2026.12.13.2", channel.VerifyManifest(PackagerTests.Sign(manifest), PackagerTests.TestPublicKey).Version);
        using var other = RSA.Create(2048);
        Assert.Throws<InvalidDataException>(() => channel.VerifyManifest(PackagerTests.Sign(manifest, other), PackagerTests.TestPublicKey));
        // Each of these is correctly signed, so only the field rules reject them: a three-part
        // version, a digest with an uppercase letter, another product name, and a size of
        // 250,000,001 bytes.
        foreach (var bad in new object[]
        {
            Manifest("1.2.3", [1], new string('c', 64)),
            Manifest("2026.12.13.2", [1], "C" + new string('c', 63)),
            new { schemaVersion = 1, product = "misavex-pdf-reader", runtime = "win-x64", version = "2026.12.13.2", bytes = 1L, sha256 = new string('a', 64), inventorySha256 = new string('a', 64) },
            new { schemaVersion = 1, product = "misavex-windows-player", runtime = "win-x64", version = "2026.12.13.2", bytes = 250_000_001L, sha256 = new string('a', 64), inventorySha256 = new string('a', 64) },
        })
            Assert.Throws<InvalidDataException>(() => channel.VerifyManifest(PackagerTests.Sign(bad), PackagerTests.TestPublicKey));
    }

    /// <summary>
    /// A payload with this build's player assembly, a placeholder executable and the renderer
    /// package, zipped, with the digest of its inventory.
    /// </summary>
    static (byte[] Archive, string Inventory) Payload()
    {
        var folder = Directory.CreateTempSubdirectory("misavex-payload-").FullName;
        File.Copy(typeof(PlayerUpdates).Assembly.Location, Path.Combine(folder, "MisaVex.UniversalPlayer.dll"));
        File.WriteAllText(Path.Combine(folder, "MisaVex.UniversalPlayer.exe"), "stand-in");
        File.WriteAllText(Path.Combine(folder, "MisaVex.PlayReadyRenderer.msix"), "package");
        return PackagerTests.ZipWithInventory(folder);
    }

    [Fact]
    public async Task StageRefusesAnythingButTheSignedArchive()
    {
        var (archive, inventory) = Payload();
        // The handler serves the archive only at this address, which is built from the feed folder
        // and PlayerVersion.
        var archiveUrl = $"https://developer.vendor.example/downloads/windows-player/updates/MISAVEX-Player-payload-win-x64-{PlayerVersion}.zip";
        var manifest = Manifest(PlayerVersion.ToString(), archive, inventory);
        using var other = RSA.Create(2048);
        var changed = archive.ToArray();
        // One bit is flipped 40 bytes from the end, leaving the length unchanged.
        changed[^40] ^= 1;
        // Four failing cases: wrong signing key, one flipped bit, one byte short and one byte
        // extra.
        foreach (var (signed, served) in new[] { (PackagerTests.Sign(manifest, other), archive), (PackagerTests.Sign(manifest), changed),
            (PackagerTests.Sign(manifest), archive[..^1]), (PackagerTests.Sign(manifest), [.. archive, 0]) })
        {
            var cache = Path.Combine(Directory.CreateTempSubdirectory("misavex-cache-").FullName, ".player-updates");
            var handler = new TestHttp(new()
            {
                [Feed] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(signed, PackagerReleaseTrust.Json),
                [archiveUrl] = served,
            });
            using var http = new HttpClient(handler);
            await Assert.ThrowsAsync<InvalidDataException>(() => Channel(new(2026, 12, 1, 1)).StageAsync(http, cache, default, PackagerTests.TestPublicKey));
            // After a failure, no active.json is written and the cache holds no staged folders;
            // the cache folder itself may or may not exist.
            Assert.False(File.Exists(Path.Combine(cache, "active.json")));
            Assert.False(Directory.Exists(cache) && Directory.GetDirectories(cache).Length > 0);
        }
        // A release that is not newer is not downloaded.
        var current = Path.Combine(Directory.CreateTempSubdirectory("misavex-cache-").FullName, ".player-updates");
        var feedOnly = new TestHttp(new() { [Feed] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(PackagerTests.Sign(manifest), PackagerReleaseTrust.Json) });
        using var quiet = new HttpClient(feedOnly);
        // The current version equals the manifest's, so staging stops after reading the feed.
        await Channel(PlayerVersion).StageAsync(quiet, current, default, PackagerTests.TestPublicKey);
        // Requested records each URL the handler was asked for; seeing only the feed proves the
        // archive was never fetched.
        Assert.Equal([Feed], feedOnly.Requested);
        // Nothing is created in the cache for a release that isn't newer.
        Assert.False(Directory.Exists(current));
    }

    [Fact]
    public void InstallationSignsOnlyLowercaseHexCodes()
    {
        var code = new string('a', 64);
        // Codes must be exactly 64 lowercase hex characters; uppercase, 63 characters, a non-hex
        // 'g' and 65 characters are each refused, in either argument position.
        Assert.Throws<ArgumentException>(() => WindowsInstallation.SignLaunch(code.ToUpperInvariant()));
        Assert.Throws<ArgumentException>(() => WindowsInstallation.SignPhpBrowserChallenge(code[1..]));
        Assert.Throws<ArgumentException>(() => WindowsInstallation.SignPhpWatchChallenge(code, "g" + code[1..]));
        Assert.Throws<ArgumentException>(() => WindowsInstallation.SignPhpWatchChallenge(code + "0", code));
    }

    [Fact]
    public async Task LocalLaunchHelperChecksHostOriginAndCodes()
    {
        // The helper keeps running in the background for the rest of the test process; the
        // requests below retry until it is listening.
        _ = Task.Run(() => PhpLocalLaunch.RunAsync(true));
        using var http = new HttpClient { BaseAddress = new("http://127.0.0.1:53178") };
        async Task<HttpResponseMessage> Post(string path, string json, string origin = "https://developer.vendor.example", string? host = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Add("Origin", origin);
            if (host is not null) request.Headers.Host = host;
            // Up to 50 retries, 100 ms apart and about five seconds in all, while the listener
            // starts; a request message can't be sent twice, so each retry builds a new one with
            // the same headers.
            for (var attempt = 0; ; attempt++)
            {
                try { return await http.SendAsync(request); }
                catch (HttpRequestException) when (attempt < 50)
                {
                    await Task.Delay(100);
                    request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                    request.Headers.Add("Origin", origin);
                    if (host is not null) request.Headers.Host = host;
                }
            }
        }
        var code = new string('a', 64);
        // A foreign Origin is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/proof", $$"""{"challengeValue":"{{code}}"}""", "https://evil.example")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/proof", $$"""{"challengeValue":"{{code}}"}""", host: "localhost:53178")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/proof", """{"challengeValue":"ABC"}""")).StatusCode);
        // A launch code that isn't 64 hex digits is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/watch", $$"""{"challengeValue":"{{code}}","launchCode":"x"}""")).StatusCode);
        // Well-formed codes get past input validation and answer Conflict rather than BadRequest.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/watch", $$"""{"challengeValue":"{{code}}","launchCode":"{{code}}"}""")).StatusCode);
        // A preflight from the allowed origin gets that exact origin echoed back.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/proof");
        preflight.Headers.Add("Origin", "https://developer.vendor.example");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
        using var allowed = await http.SendAsync(preflight);
        Assert.Equal(["https://developer.vendor.example"], allowed.Headers.GetValues("Access-Control-Allow-Origin"));
        // A preflight from any other origin gets no Access-Control-Allow-Origin header, so a
        // browser would not let the call through.
        using var foreign = new HttpRequestMessage(HttpMethod.Options, "/proof");
        foreign.Headers.Add("Origin", "https://evil.example");
        foreign.Headers.Add("Access-Control-Request-Method", "POST");
        using var refused = await http.SendAsync(foreign);
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }
}

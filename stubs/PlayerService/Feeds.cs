// STAND-IN for the update servers: the player update feed (developer.vendor.example) and the
// Packager update channel (api.updates.example with its archives on release-cdn.example). Both are
// built at start from real files and signed with the development update key in stubs/keys.
using System.Formats.Tar;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MisaVex.Packager.Shared;

namespace MisaVex.Stubs.PlayerService;

static class Feeds
{
    const string PlayerFeed = "/downloads/windows-player/updates/";

    public static async Task MapAsync(WebApplication app, Options options)
    {
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(options.UpdateKey));
        var folder = Path.Combine(options.State, "feeds");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);

        var player = options.PlayerPayload is null ? null : Sign(await BuildPlayerFeedAsync(options.PlayerPayload, options.PlayerInstalled, folder), key);
        app.MapGet(PlayerFeed + "win-x64.json", () => player is null ? Results.NotFound() : Results.Json(player, PackagerReleaseTrust.Json))
            .RequireHost("developer.vendor.example");
        app.MapGet(PlayerFeed + "{name}", (string name) => Archive(folder, name)).RequireHost("developer.vendor.example");

        var policy = new PackagerUpdatePolicy(1, "optional", Sign(await BuildPackagerReleaseAsync(options.PackagerVersion, folder), key));
        app.MapGet("/api/v1/packager-updates", () => Results.Json(policy, PackagerReleaseTrust.Json)).RequireHost("api.updates.example");
        app.MapGet("/packager/{name}", (string name) => Archive(folder, name)).RequireHost("release-cdn.example");
    }

    static IResult Archive(string folder, string name)
    {
        var path = Path.Combine(folder, Path.GetFileName(name));
        return (name.EndsWith(".zip", StringComparison.Ordinal) || name.EndsWith(".tar.gz", StringComparison.Ordinal)) && File.Exists(path)
            ? Results.File(path, "application/octet-stream")
            : Results.NotFound();
    }

    static SignedPackagerRelease Sign(object manifest, RSA key)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, PackagerReleaseTrust.Json);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Writes SHA256SUMS.txt for every file under the folder but itself.
    /// </summary>
    static Dictionary<string, string> WriteInventory(string directory)
    {
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(directory, file).Replace('\\', '/'))
            .Where(name => name != "SHA256SUMS.txt")
            .Order(StringComparer.Ordinal)
            .ToDictionary(name => name, name => Sha256(Path.Combine(directory, name)));
        File.WriteAllText(Path.Combine(directory, "SHA256SUMS.txt"), string.Concat(files.Select(pair => $"{pair.Value}  {pair.Key}\n")));
        return files;
    }

    static string DisplayVersion(Version version) => FormattableString.Invariant($"{version.Major}.{version.Minor:00}.{version.Build:00}.{version.Revision}");

    /// <summary>
    /// The full payload archive and, when the installed build's folder carries its inventory, a
    /// delta with the files that differ from it.
    /// </summary>
    static async Task<object> BuildPlayerFeedAsync(string payload, string? installed, string folder)
    {
        var files = WriteInventory(payload);
        var version = AssemblyName.GetAssemblyName(Path.Combine(payload, "MisaVex.UniversalPlayer.dll")).Version!;
        var full = Path.Combine(folder, $"MISAVEX-Player-payload-win-x64-{version}.zip");
        await Task.Run(() => ZipFile.CreateFromDirectory(payload, full, CompressionLevel.Fastest, false));
        var deltas = new List<object>();
        var installedInventory = installed is null ? null : Path.Combine(installed, "SHA256SUMS.txt");
        if (installedInventory is not null && File.Exists(installedInventory))
        {
            var from = AssemblyName.GetAssemblyName(Path.Combine(installed!, "MisaVex.UniversalPlayer.dll")).Version!;
            var previous = File.ReadLines(installedInventory).Where(line => line.Length > 66).ToDictionary(line => line[66..], line => line[..64]);
            var delta = Path.Combine(folder, $"MISAVEX-Player-delta-win-x64-{DisplayVersion(from)}-to-{version}.zip");
            using (var archive = ZipFile.Open(delta, ZipArchiveMode.Create))
                foreach (var name in files.Keys.Where(name => previous.GetValueOrDefault(name) != files[name]).Append("SHA256SUMS.txt"))
                    archive.CreateEntryFromFile(Path.Combine(payload, name), name, CompressionLevel.Fastest);
            if (new FileInfo(delta).Length < new FileInfo(full).Length)
                deltas.Add(new { fromVersion = DisplayVersion(from), fromInventorySha256 = Sha256(installedInventory), bytes = new FileInfo(delta).Length, sha256 = Sha256(delta) });
        }
        Console.WriteLine($"player feed: {version} ({files.Count} files, {deltas.Count} delta)");
        return new
        {
            schemaVersion = 1, product = "misavex-windows-player", runtime = "win-x64", version = version.ToString(),
            bytes = new FileInfo(full).Length, sha256 = Sha256(full), inventorySha256 = Sha256(Path.Combine(payload, "SHA256SUMS.txt")),
            deltas = deltas.Count == 0 ? null : deltas,
        };
    }

    /// <summary>
    /// A linux-x64 cli release whose stand-in misavex-packager prints its version; the media tools
    /// are placeholders.
    /// </summary>
    static async Task<PackagerRelease> BuildPackagerReleaseAsync(string version, string folder)
    {
        var payload = Path.Combine(folder, "packager-payload");
        Directory.CreateDirectory(payload);
        File.WriteAllText(Path.Combine(payload, "misavex-packager"), $"#!/bin/sh\n# Stand-in Packager command: prints its version.\necho \"misavex-packager {version}\"\n");
        foreach (var tool in new[] { "ffmpeg", "ffprobe", "packager-linux-x64" })
            File.WriteAllText(Path.Combine(payload, tool), $"#!/bin/sh\n# Stand-in placeholder for {tool}.\nexit 0\n");
        foreach (var file in Directory.GetFiles(payload)) File.SetUnixFileMode(file, (UnixFileMode)0b111_101_101);
        WriteInventory(payload);
        var name = $"misavex-packager-linux-x64-cli-{version}.tar.gz";
        var archive = Path.Combine(folder, name);
        await using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
            await TarFile.CreateFromDirectoryAsync(payload, gzip, false);
        return new PackagerRelease(1, version, "linux-x64", "cli", "https://release-cdn.example/packager/" + name, new FileInfo(archive).Length,
            Sha256(archive), DateTimeOffset.UtcNow, Sha256(Path.Combine(payload, "SHA256SUMS.txt")));
    }
}

// STAND-IN: one local HTTPS service on 127.0.0.1:443 for the servers the MisaVex player talks to,
// which cannot be had here: the website (developer.player-service.example), the playback API
// (api6.player-service.example), the licence gateway (license.player-service.example), the player
// update feed (developer.vendor.example) and the Packager update channel (api.updates.example,
// release-cdn.example). It keeps real state and answers from it; it never grants a PlayReady
// licence.
//
// dotnet run --project stubs/PlayerService -- --certificate CERT.pem --key KEY.pem --state DIR
//   [--rules RULES.json] [--player-payload DIR [--player-installed DIR]] [--packager-version 1.3.0]
//   [--update-key stubs/keys/update-signing-private.pem] [--port 443]
//   [--installation-key BASE64] (the player's installation public key, SubjectPublicKeyInfo)
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using MisaVex.Stubs.PlayerService;

var options = Options.Parse(args);
Directory.CreateDirectory(options.State);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseKestrel(kestrel =>
{
    kestrel.AddServerHeader = false;
    kestrel.Limits.MaxRequestBodySize = 1024 * 1024;
    kestrel.Listen(System.Net.IPAddress.Loopback, options.Port, listen =>
    {
        listen.Protocols = HttpProtocols.Http1AndHttp2;
        listen.UseHttps(X509Certificate2.CreateFromPemFile(options.Certificate, options.Key));
    });
});
var app = builder.Build();
var website = new Website(options.InstallationKey);
var gateway = new Gateway(website, options.Rules, Path.Combine(options.State, "safety-signing-public.pem"));
website.Map(app);
gateway.Map(app);
Diagnostics.Map(app);
await Feeds.MapAsync(app, options);
Console.WriteLine($"stand-in player service on https://127.0.0.1:{options.Port}; safety signing key: {Path.Combine(options.State, "safety-signing-public.pem")}");
await app.RunAsync();

sealed record Options(string Certificate, string Key, string State, int Port, string? Rules, string? PlayerPayload, string? PlayerInstalled, string PackagerVersion, string UpdateKey, string? InstallationKey)
{
    public static Options Parse(string[] args)
    {
        string? Value(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        return new(Value("--certificate") ?? throw new ArgumentException("--certificate is required"),
            Value("--key") ?? throw new ArgumentException("--key is required"),
            Path.GetFullPath(Value("--state") ?? "player-service-state"),
            int.Parse(Value("--port") ?? "443", System.Globalization.CultureInfo.InvariantCulture),
            Value("--rules"), Value("--player-payload"), Value("--player-installed"), Value("--packager-version") ?? "1.3.0",
            Path.GetFullPath(Value("--update-key") ?? "stubs/keys/update-signing-private.pem"), Value("--installation-key"));
    }
}

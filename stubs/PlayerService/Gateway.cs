// STAND-IN for the licence gateway (license.player-service.example): the Safe Environment
// policy, evaluation and output-protection report, the session release, the title's manifest and
// watermark content, and a PlayReady licence endpoint that always refuses. The signing side of
// the safety protocol (ECDSA tickets and permits, proof checks) lives here; sealing, opening and
// classifying use Core's PlaybackSafetyProtocol.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.Stubs.PlayerService;

sealed record SafetyRules(string Mode, WindowsPlaybackRules Rules);

sealed class Gateway
{
    const string Prefix = "/api/v1/safe-environment/playready/";
    readonly Website website;
    readonly SafetyRules? rules;
    readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly RSA evidenceKey = RSA.Create(2048);
    readonly ConcurrentDictionary<string, (PlaybackSafetyPolicy Policy, Playback Session)> tickets = new();
    int policyVersion;

    public Gateway(Website website, string? rulesFile, string publicKeyPath)
    {
        this.website = website;
        rules = rulesFile is null ? null : JsonSerializer.Deserialize<SafetyRules>(File.ReadAllText(rulesFile), PlaybackSafetyProtocol.Json);
        if (rules is not null && (rules.Mode is not ("observe" or "enforce") || !rules.Rules.Valid()))
            throw new InvalidDataException("Invalid Safe Environment rules file.");
        File.WriteAllText(publicKeyPath, signer.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>
    /// Base64url JSON, '.', and the base64url P1363 signature over the purpose label and the JSON,
    /// the form PlaybackSafetyProtocol.Verify reads.
    /// </summary>
    string SignToken<T>(T value, string purpose)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, PlaybackSafetyProtocol.Json);
        var signature = signer.SignData([.. Encoding.UTF8.GetBytes($"MISAVEX-PLAYBACK-SAFETY-TOKEN/1\n{purpose}\n"), .. payload], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    static bool ProofValid(string deviceKey, string purpose, string token, byte[] data, string proof)
    {
        using var device = RSA.Create();
        device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(deviceKey), out _);
        return device.VerifyData(Encoding.UTF8.GetBytes($"MISAVEX-PLAYBACK-SAFETY-PROOF/1\n{purpose}\n{token}\n{Convert.ToHexStringLower(SHA256.HashData(data))}"),
            Convert.FromBase64String(proof), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    public void Map(WebApplication app)
    {
        var host = Website.LicenseHost;
        app.MapPost(Prefix + "policy", (HttpContext context, PlaybackSafetyBootstrap bootstrap) =>
        {
            if (website.ByDrmToken(context.Request.Headers.Authorization) is not { } session) return Results.Unauthorized();
            if (rules is null) return Results.NotFound();
            using var device = RSA.Create();
            device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(bootstrap.DeviceKey), out _);
            var policy = new PlaybackSafetyPolicy(Interlocked.Increment(ref policyVersion), Website.Secret(), rules.Mode,
                bootstrap.RulesVersion >= 2 ? rules.Rules.ForViewer(rules.Mode) : null, Convert.ToBase64String(evidenceKey.ExportSubjectPublicKeyInfo()),
                session.Id, bootstrap.DeviceKey, "playready-player", 1, DateTimeOffset.UtcNow.AddMinutes(5));
            var ticket = SignToken(new PlaybackSafetyTicket(PlaybackSafetyProtocol.Digest(policy), policy.Scope, policy.DeviceKey), "ticket");
            tickets[ticket] = (policy, session);
            return Results.Json(new PlaybackSafetyPackage(ticket, PlaybackSafetyProtocol.Seal(policy, "policy", device)), PlaybackSafetyProtocol.Json);
        }).RequireHost(host);

        app.MapPost(Prefix + "evaluate", (HttpContext context, PlaybackSafetyEvaluation evaluation) =>
        {
            if (website.ByDrmToken(context.Request.Headers.Authorization) is not { } session) return Results.Unauthorized();
            // A ticket this gateway did not issue for this session, or whose policy has lapsed, is
            // stale: the player loads a new policy.
            if (!tickets.TryGetValue(evaluation.Ticket, out var issued) || issued.Session != session || issued.Policy.ExpiresAt <= DateTimeOffset.UtcNow)
                return Results.Conflict();
            var policy = issued.Policy;
            if (!ProofValid(policy.DeviceKey, "evidence", evaluation.Ticket, PlaybackSafetyProtocol.EnvelopeBytes(evaluation.Evidence), evaluation.Proof))
                return Results.StatusCode(403);
            var evidence = PlaybackSafetyProtocol.Open<PlaybackSafetyEvidence>(evaluation.Evidence, "evidence", evidenceKey);
            if (evidence.Challenge != policy.Challenge || evidence.Version != policy.Version) return Results.Conflict();
            var outcome = PlaybackSafetyProtocol.Classify(evidence, policy.Mode, policy.Rules);
            session.SafetyOutcome = outcome;
            if (evidence.Report) Console.WriteLine($"session {session.Id}: safety {outcome}, observation {evidence.Observation}");
            if (outcome == "blocked") return Results.StatusCode(403);
            var verdict = new PlaybackSafetyVerdict(policy.Scope, policy.DeviceKey, policy.Application, policy.Version, policy.CatalogRevision,
                policy.Mode, outcome, DateTimeOffset.UtcNow.AddSeconds(120));
            return Results.Json(new PlaybackSafetyAuthorization(SignToken(verdict, "permit")), PlaybackSafetyProtocol.Json);
        }).RequireHost(host);

        app.MapPost(Prefix + "output-protection", (HttpContext context, WindowsPlaybackFailure failure) =>
        {
            if (website.ByDrmToken(context.Request.Headers.Authorization) is not { } session) return Results.Unauthorized();
            Console.WriteLine($"session {session.Id}: output protection unsupported (receipt {failure.Receipt}, 0x{failure.ErrorCode:X8})");
            return Results.NoContent();
        }).RequireHost(host);

        // A stand-in for a licence server never grants a licence.
        app.MapPost("/v1/licenses/playready", (HttpContext context) =>
        {
            Console.WriteLine($"licence request refused for {(website.ByDrmToken(context.Request.Headers.Authorization)?.Id ?? "an unknown session")}");
            return Results.StatusCode(403);
        }).RequireHost(host);

        app.MapPost("/v1/playback-sessions/release", (HttpContext context) =>
        {
            var token = context.Request.Headers.Authorization.ToString();
            var session = website.ByReleaseToken(token);
            if (session is null) return Results.Unauthorized();
            session.Released = true;
            Console.WriteLine($"session {session.Id} released");
            return Results.NoContent();
        }).RequireHost(host, Website.Host);

        app.MapGet("/content/{id}/manifest.mpd", (string id) => website.ById(id) is { Released: false } session
            ? Results.Text(Manifest(session), "application/dash+xml")
            : Results.NotFound()).RequireHost(host);

        app.MapGet("/content/{id}/watermark.json", (HttpContext context, string id) =>
            website.ById(id) is { Released: false, Watermark: true } session && context.Request.Headers.Authorization == "Bearer " + session.WatermarkToken
                ? Results.Json(new { version = 1, layers = new[] { new { text = "php-sample " + session.Id[..8], opacity = 0.2, effect = "diagonal" } } })
                : Results.NotFound()).RequireHost(host);
    }

    /// <summary>
    /// A one-period DASH manifest whose PlayReady protection header names the session's key id.
    /// </summary>
    static string Manifest(Playback session)
    {
        var keyId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(session.Id))[..16]);
        var header = Encoding.Unicode.GetBytes($"<WRMHEADER xmlns=\"http://schemas.microsoft.com/DRM/2007/03/PlayReadyHeader\" version=\"4.0.0.0\"><DATA><PROTECTINFO><KEYLEN>16</KEYLEN><ALGID>AESCTR</ALGID></PROTECTINFO><KID>{Convert.ToBase64String(keyId.ToByteArray())}</KID><LA_URL>https://{Website.LicenseHost}/v1/licenses/playready</LA_URL></DATA></WRMHEADER>");
        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <MPD xmlns="urn:mpeg:dash:schema:mpd:2011" xmlns:mspr="urn:microsoft:playready" type="static" mediaPresentationDuration="PT2M" profiles="urn:mpeg:dash:profile:isoff-on-demand:2011">
              <Period>
                <AdaptationSet mimeType="video/mp4" codecs="avc1.640028" width="1920" height="1080">
                  <ContentProtection schemeIdUri="urn:uuid:9a04f079-9840-4286-ab92-e65be0885f95" value="MSPR 2.0">
                    <mspr:pro>{Convert.ToBase64String(header)}</mspr:pro>
                  </ContentProtection>
                  <Representation id="1080p" bandwidth="4000000"><BaseURL>video-1080p.mp4</BaseURL></Representation>
                </AdaptationSet>
              </Period>
            </MPD>
            """;
    }
}

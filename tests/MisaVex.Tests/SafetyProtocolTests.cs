/*
 * Checks the playback safety protocol's primitives: values sealed to a device RSA key, gateway
 * tokens signed with ECDSA P-256, device proofs, policy digests and the allow/block
 * classification. It then checks a device session against a local ASP.NET Core endpoint. Device,
 * Signer and Ticket are static fixtures created once for the class. SignToken rebuilds the
 * gateway's token layout, so the Verify tests depend on it matching the protocol byte for byte.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MisaVex.ProtectedContent.Core;
using MisaVex.UniversalPlayer.Windows;

namespace MisaVex.Tests;

public class SafetyProtocolTests
{
    static readonly RSA Device = RSA.Create(2048);
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly PlaybackSafetyTicket Ticket = new(new string('a', 64), "scope-1", "device-key");

    /// <summary>
    /// The gateway's side of a token, as the stand-in gateway writes it: base64url JSON, '.',
    /// base64url P1363 signature over the purpose label and the JSON.
    /// </summary>
    static string SignToken(object value, string purpose, ECDsa key)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, PlaybackSafetyProtocol.Json);
        // The signed bytes are a versioned label line, then the purpose line, then the JSON, so
        // the same JSON signed for another purpose gives a different signature.
        var signature = key.SignData([.. Encoding.UTF8.GetBytes($"MISAVEX-PLAYBACK-SAFETY-TOKEN/1\n{purpose}\n"), .. payload], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    [Fact]
    public void SealedValuesOpenOnlyForTheirPurposeAndKey()
    {
        // Opening needs both the purpose and the key that were used to seal.
        var sealedTicket = PlaybackSafetyProtocol.Seal(Ticket, "policy", Device);
        Assert.Equal(Ticket, PlaybackSafetyProtocol.Open<PlaybackSafetyTicket>(sealedTicket, "policy", Device));
        Assert.ThrowsAny<CryptographicException>(() => PlaybackSafetyProtocol.Open<PlaybackSafetyTicket>(sealedTicket, "evidence", Device));
        using var other = RSA.Create(2048);
        Assert.ThrowsAny<CryptographicException>(() => PlaybackSafetyProtocol.Open<PlaybackSafetyTicket>(sealedTicket, "policy", other));
        var bytes = PlaybackSafetyProtocol.EnvelopeBytes(sealedTicket);
        // Flipping the last envelope byte must be detected rather than yield altered plaintext.
        bytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => PlaybackSafetyProtocol.Open<PlaybackSafetyTicket>(Convert.ToBase64String(bytes), "policy", Device));
        // Sealing the same value twice gives different output.
        Assert.NotEqual(sealedTicket, PlaybackSafetyProtocol.Seal(Ticket, "policy", Device));
    }

    [Fact]
    public void TokensVerifyOnlyForTheirPurposeAndSigner()
    {
        var token = SignToken(Ticket, "ticket", Signer);
        Assert.Equal(Ticket, PlaybackSafetyProtocol.Verify<PlaybackSafetyTicket>(token, "ticket", Signer));
        Assert.Throws<CryptographicException>(() => PlaybackSafetyProtocol.Verify<PlaybackSafetyTicket>(token, "permit", Signer));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<CryptographicException>(() => PlaybackSafetyProtocol.Verify<PlaybackSafetyTicket>(token, "ticket", other));
        // Pairs a different payload with the original signature; the signature covers the payload
        // bytes, so verification must fail.
        var forged = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(Ticket with { Scope = "scope-2" }, PlaybackSafetyProtocol.Json)) + token[token.IndexOf('.')..];
        Assert.Throws<CryptographicException>(() => PlaybackSafetyProtocol.Verify<PlaybackSafetyTicket>(forged, "ticket", Signer));
        // A token without the '.' separator is rejected with the same exception type.
        Assert.Throws<CryptographicException>(() => PlaybackSafetyProtocol.Verify<PlaybackSafetyTicket>("no-dot", "ticket", Signer));
    }

    [Fact]
    public void ProofsAndDigestsBindTheirInputs()
    {
        byte[] data = [1, 2, 3];
        var proof = PlaybackSafetyProtocol.SignProof(Device, "evidence", "ticket-1", data);
        // Rebuilds the expected signed text: label, purpose, ticket and the lowercase hex SHA-256
        // of the data, each on its own line, signed with PSS over SHA-256, so changing any one
        // input fails.
        bool Verifies(string purpose, string token, byte[] signed) => Device.VerifyData(
            Encoding.UTF8.GetBytes($"MISAVEX-PLAYBACK-SAFETY-PROOF/1\n{purpose}\n{token}\n{Convert.ToHexStringLower(SHA256.HashData(signed))}"),
            Convert.FromBase64String(proof), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        Assert.True(Verifies("evidence", "ticket-1", data));
        Assert.False(Verifies("playready", "ticket-1", data));
        Assert.False(Verifies("evidence", "ticket-2", data));
        Assert.False(Verifies("evidence", "ticket-1", [1, 2, 4]));
        var policy = new PlaybackSafetyPolicy(2, "challenge", "enforce", new("medium", true, false, false, true, false, ["obs64.exe"],
            Actions: new() { ["debugger"] = "enforce" }), "key", "scope", "device", "player", 7, DateTimeOffset.UtcNow);
        var reread = JsonSerializer.Deserialize<PlaybackSafetyPolicy>(JsonSerializer.Serialize(policy, PlaybackSafetyProtocol.Json), PlaybackSafetyProtocol.Json)!;
        // The digest must survive a JSON round trip, yet change when CatalogRevision goes from 7
        // to 8.
        Assert.Equal(PlaybackSafetyProtocol.Digest(policy), PlaybackSafetyProtocol.Digest(reread));
        Assert.NotEqual(PlaybackSafetyProtocol.Digest(policy), PlaybackSafetyProtocol.Digest(policy with { CatalogRevision = 8 }));
    }

    [Fact]
    public void ClassifyFollowsThePlaybackDecision()
    {
        var rules = new WindowsPlaybackRules("medium", true, false, false, true, false, []);
        var evidence = new PlaybackSafetyEvidence(2, "c", DateTimeOffset.UtcNow, "risky", "safe", false, new(1, false, false, false, false, RulesVersion: 2), null);
        // Without rules, even the risky evidence is allowed.
        Assert.Equal("allowed", PlaybackSafetyProtocol.Classify(evidence, "enforce", null));
        // Under the rules, the risky evidence is blocked in enforce mode and only reported as
        // would-block in observe mode.
        Assert.Equal("blocked", PlaybackSafetyProtocol.Classify(evidence, "enforce", rules));
        Assert.Equal("would-block", PlaybackSafetyProtocol.Classify(evidence, "observe", rules));
        // Changing only RemoteSession away from its risky value lets the same evidence pass.
        Assert.Equal("allowed", PlaybackSafetyProtocol.Classify(evidence with { RemoteSession = "safe" }, "enforce", rules));
    }

    [Fact]
    public async Task SessionWithoutServerPolicyPlaysDeviceBoundOnlyWhenAllowed()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the server pick a free port, and app.Urls then reports the bound address.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        var authorizations = new List<string?>();
        // The policy endpoint always answers 404 and records the Authorization header each call
        // carried.
        app.MapPost("/api/v1/safe-environment/playready/policy", (HttpContext context) =>
        {
            authorizations.Add(context.Request.Headers.Authorization);
            return Results.NotFound();
        });
        await app.StartAsync();
        var gateway = new Uri(app.Urls.Single() + "/");
        // The gateway is the local app; the DRM token is expected to arrive as a bearer header, as
        // the recorded authorizations confirm.
        var configuration = new WindowsPlaybackConfiguration(new("https://cdn.example/manifest.mpd"), gateway, "drm-token", "");

        // Opting in to an unconfigured policy turns the 404 into authorized device-bound playback
        // with no further refresh due.
        using var allowed = new WindowsSafetySession(configuration with { AllowUnconfiguredSafetyPolicy = true });
        Assert.False(allowed.Authorized);
        Assert.True(await allowed.RefreshAsync(default));
        Assert.True(allowed.Authorized);
        Assert.Equal("Device-bound playback", allowed.Outcome);
        Assert.False(allowed.RefreshDue);
        Assert.Equal(["Bearer drm-token"], authorizations);

        // Without the opt-in, the same 404 surfaces as HttpRequestException and the session stays
        // unauthorized.
        using var refused = new WindowsSafetySession(configuration);
        await Assert.ThrowsAsync<HttpRequestException>(() => refused.RefreshAsync(default));
        Assert.False(refused.Authorized);
    }
}

/*
 * Records carry the key envelopes, digests, rights and watermark used to provision, verify and
 * issue protected PDF keys. A website policy is validated, appended to a 64-hex-digit nonce as
 * base64url JSON, and decoded back from that token.
 */
namespace MisaVex.ProtectedContent.Core;

using System.IO;
using System.Text.Json;

public sealed record PdfProvisionResponse(string KeyEnvelopeBase64, string EncryptedKeyBase64);

public sealed record PdfVerifyRequest(PdfKeyContext Context, string KeyEnvelopeBase64, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? ContentKind = null);

public sealed record VerifiedPdfFile(Guid ContentId, Guid ReleaseId, long PlaintextBytes, long CiphertextBytes, string CiphertextSha256);

public sealed record PdfIssueRequest(PdfKeyContext Context, string KeyEnvelopeBase64, string DevicePublicKeyPem, Guid SessionId, string CiphertextSha256, long PlaintextBytes, DateTimeOffset ExpiresAt, PdfRights Rights, string Watermark, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] WindowsPlaybackRules? SafePolicy = null);

/// <summary>
/// Unknown JSON properties make deserialization fail, so a token payload with extra fields is
/// rejected rather than ignored.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record PdfWebsitePolicy(
    DateTimeOffset? AccessExpiresAt = null,
    int LicenseSeconds = 60,
    string? WatermarkText = null,
    bool Copy = false,
    bool Print = false,
    bool Offline = false)
{
    /// <summary>
    /// Only a view-only policy passes: copy, print and offline must be false, the license lasts 1
    /// to 60 seconds, and any watermark is 1 to 120 characters, with no control characters and not
    /// all whitespace.
    /// </summary>
    public bool Valid(DateTimeOffset now) => (AccessExpiresAt is null || AccessExpiresAt > now) &&
        LicenseSeconds is >= 1 and <= 60 && !Copy && !Print && !Offline &&
        (WatermarkText is null || (!string.IsNullOrWhiteSpace(WatermarkText) &&
            WatermarkText.Length <= 120 && !WatermarkText.Any(char.IsControl)));

    /// <summary>
    /// The payload is base64url without padding, so it uses only the characters IsSessionToken
    /// accepts after the dot.
    /// </summary>
    public string BindToToken(string nonce) => nonce + "." + Convert.ToBase64String(
        JsonSerializer.SerializeToUtf8Bytes(this, ContentLicenses.Json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Accepts 64 hex digits alone, or followed by a dot and a non-empty base64url payload, up to
    /// 2048 characters in all.
    /// </summary>
    public static bool IsSessionToken(string token) => token.Length is >= 64 and <= 2048 &&
        token.Take(64).All(char.IsAsciiHexDigit) &&
        (token.Length == 64 || token.Length > 65 && token[64] == '.' && token.Skip(65).All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));

    public static PdfWebsitePolicy? FromAuthenticatedToken(string token)
    {
        // A bare 64-digit token carries no policy.
        if (token.Length == 64) return null;
        // Restores standard base64 and pads to a multiple of four, so a 10-character payload gets
        // two '=' to reach 12.
        var encoded = token[65..].Replace('-', '+').Replace('_', '/');
        return JsonSerializer.Deserialize<PdfWebsitePolicy>(
            Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '=')), ContentLicenses.Json) ??
            throw new InvalidDataException("Missing PDF license policy.");
    }

    public static string ContentPath(Guid environment, string externalId) =>
        $"/api/v1/safe-environment/environments/{environment:D}/pdf-content?contentId={Uri.EscapeDataString(externalId)}";
}

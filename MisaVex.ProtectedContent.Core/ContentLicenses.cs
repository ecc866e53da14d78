/*
 * Signs and verifies short-lived content licenses with a 256-bit ECDSA key. Sign serializes the
 * payload to UTF-8 JSON and signs those exact bytes. Verification checks the signature before
 * parsing the JSON. It then checks rights, lifetime, clock and the device-key binding, and finally
 * either the package header identity or a website lease scope. The helpers at the end build
 * newline-separated byte messages, each starting with a fixed version label.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MisaVex.ProtectedContent.Core;

public static class ContentLicenses
{
    /// <summary>
    /// Sign and VerifySignature share these options. Unknown JSON properties and missing required
    /// constructor parameters make deserialization throw instead of being silently ignored.
    /// </summary>
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,RespectRequiredConstructorParameters=true};
    /// <summary>
    /// Hashes the DER SubjectPublicKeyInfo re-exported from the parsed key, not the PEM text, so
    /// line-wrapping differences give the same 64-character lowercase hex value.
    /// </summary>
    public static string DeviceFingerprint(string publicKeyPem){using var k=ReadDeviceKey(publicKeyPem);return Convert.ToHexString(SHA256.HashData(k.ExportSubjectPublicKeyInfo())).ToLowerInvariant();}
    public static RSA ReadDeviceKey(string pem)
    {
        // Cheap checks run before parsing: the text must be non-empty, at most 4096 characters,
        // and start with the SPKI header. The caller owns the returned key and must dispose it.
        if(string.IsNullOrEmpty(pem)||pem.Length>4096||!pem.StartsWith("-----BEGIN PUBLIC KEY-----",StringComparison.Ordinal))throw new CryptographicException("A public device key is required.");
        var key=RSA.Create();
        // Only RSA keys of 2048 to 4096 bits are accepted. Any failure disposes the half-built key
        // before rethrowing.
        try{key.ImportFromPem(pem);if(key.KeySize is < 2048 or > 4096)throw new CryptographicException("Unsupported device key.");return key;}
        catch{key.Dispose();throw;}
    }
    public static SignedContentLicense Sign(ContentLicensePayload payload,ECDsa signingKey)
    {
        // The signature covers these exact serialized bytes, so the verifier checks the decoded
        // base64 bytes before it re-parses anything.
        var data=JsonSerializer.SerializeToUtf8Bytes(payload,Json);
        // The P1363 format is r followed by s. For a 256-bit key that is 64 bytes, or 88 base64
        // characters, well under the 256-character limit in VerifySignature.
        return new(Convert.ToBase64String(data),Convert.ToBase64String(signingKey.SignData(data,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }
    public static ContentLicensePayload Verify(SignedContentLicense license,string pinnedSigningKeyPem,PdfPackageIdentity expected,string devicePublicKeyPem,DateTimeOffset now)
    {
        // Signature, rights and time checks run first, then the license must name the same
        // content, release and size as the package header.
        var payload=VerifySignature(license,pinnedSigningKeyPem,devicePublicKeyPem,now);
        VerifyPackageIdentity(payload,expected);
        return payload;
    }
    public static ContentLicensePayload VerifyWebsiteLease(SignedContentLicense license,string pinnedSigningKeyPem,Guid environment,Guid session,Guid release,string devicePublicKeyPem,DateTimeOffset now)
    {
        var payload=VerifySignature(license,pinnedSigningKeyPem,devicePublicKeyPem,now);
        // The lease must match the given environment, session and release and have a real size. It
        // may also expire at most 65 seconds after now. For example, with now at 12:00:00, an
        // expiry of 12:01:06 is rejected even though it fits the two-minute license lifetime.
        if(payload.EnvironmentId!=environment||payload.SessionId!=session||payload.ReleaseId!=release||payload.ContentId==Guid.Empty||payload.PlaintextBytes is <= 0 or > PdfPackage.MaximumBytes||payload.ExpiresAt>now.AddSeconds(65))throw new CryptographicException("License scope mismatch.");
        return payload;
    }
    public static void VerifyPackageIdentity(ContentLicensePayload payload,PdfPackageIdentity expected)
    {
        if(payload.ContentId!=expected.ContentId||payload.ReleaseId!=expected.ReleaseId||payload.PlaintextBytes!=expected.PlaintextBytes)throw new CryptographicException("License and encrypted package identities do not match.");
    }
    private static ContentLicensePayload VerifySignature(SignedContentLicense license,string pinnedSigningKeyPem,string devicePublicKeyPem,DateTimeOffset now)
    {
        // Length caps are applied before any base64 decoding or key work.
        if(string.IsNullOrEmpty(license.PayloadBase64)||string.IsNullOrEmpty(license.SignatureBase64)||license.PayloadBase64.Length>16384||license.SignatureBase64.Length>256)throw new CryptographicException("License exceeds limits.");
        var data=Convert.FromBase64String(license.PayloadBase64);
        using var key=ECDsa.Create();key.ImportFromPem(pinnedSigningKeyPem);
        // The pinned key must be 256-bit, and the signature must verify before the payload JSON is
        // deserialized.
        if(key.KeySize!=256||!key.VerifyData(data,Convert.FromBase64String(license.SignatureBase64),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new CryptographicException("Invalid license signature.");
        var payload=JsonSerializer.Deserialize<ContentLicensePayload>(data,Json)??throw new CryptographicException("Missing license payload.");
        // The license must grant view only, with no offline, print or copy rights. Its lifetime
        // must be positive and at most two minutes. It must also carry the fingerprint of this
        // device key, a 64-character hex ciphertext hash, bounded key and watermark fields, a
        // valid policy if one is present, and the exact assurance label.
        if(payload.Version!=1||payload.LicenseId==Guid.Empty||payload.EnvironmentId==Guid.Empty||payload.SessionId==Guid.Empty||payload.Rights==null||!payload.Rights.View||payload.Rights.Offline||payload.Rights.Print||payload.Rights.Copy||payload.ExpiresAt > payload.IssuedAt.AddMinutes(2) || payload.ExpiresAt <= payload.IssuedAt || payload.DeviceFingerprint!=DeviceFingerprint(devicePublicKeyPem)||payload.CiphertextSha256?.Length!=64||payload.CiphertextSha256.Any(c=>!Uri.IsHexDigit(c))||string.IsNullOrEmpty(payload.EncryptedKeyBase64)||payload.EncryptedKeyBase64.Length>1024||string.IsNullOrEmpty(payload.Watermark)||payload.Watermark.Length>120||payload.Watermark.Any(char.IsControl)||payload.SafePolicy?.Valid()==false||payload.Assurance!="self-reported-prototype")throw new CryptographicException("License does not permit this operation.");
        // Up to 5 seconds of clock skew is allowed for IssuedAt. Timing failures throw a different
        // exception type from the checks above.
        if(payload.IssuedAt>now.AddSeconds(5)||payload.ExpiresAt<=now)throw new PdfLicenseTimeException(); return payload;
    }
    /// <summary>
    /// GUIDs use the D format and fields are joined with newlines after a fixed version label, so
    /// each message type yields distinct bytes.
    /// </summary>
    public static byte[] DeliveryMessage(Guid environment,Guid session,Guid release,string challenge)=>Encoding.UTF8.GetBytes($"MISAVEX-PDF-DELIVERY-V1\n{environment:D}\n{session:D}\n{release:D}\n{challenge}");
    public static byte[] EvidenceMessage(Guid session,string challenge,string evidenceBase64)=>Encoding.UTF8.GetBytes($"MISAVEX-SAFE-EVIDENCE-V1\n{session:D}\n{challenge}\n{evidenceBase64}");
    public static byte[] PresentationMessage(Guid environment,Guid session,string challenge,string evidenceBase64)=>Encoding.UTF8.GetBytes($"MISAVEX-PDF-PRESENTATION-V1\n{environment:D}\n{session:D}\n{challenge}\n{evidenceBase64}");
    /// <summary>
    /// Invariant formatting keeps the integer sequence free of culture-specific characters.
    /// </summary>
    public static byte[] RenewalMessage(Guid environment,Guid session,string challenge,int sequence,string evidenceBase64)=>Encoding.UTF8.GetBytes(FormattableString.Invariant($"MISAVEX-PDF-RENEWAL-V1\n{environment:D}\n{session:D}\n{challenge}\n{sequence}\n{evidenceBase64}"));
}

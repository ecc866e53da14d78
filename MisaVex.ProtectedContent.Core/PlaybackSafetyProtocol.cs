using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MisaVex.ProtectedContent.Core;

/// <summary>
/// What the Windows player observed, as WindowsSafetySession reports it to the gateway.
/// </summary>
public sealed record PlaybackSafetyEvidence(
    int Version,
    string Challenge,
    DateTimeOffset ObservedAt,
    string RemoteSession,
    string Debugger,
    bool Report,
    WindowsPlaybackSignals? Windows,
    WindowsReportObservation? Observation);

/// <summary>
/// The device key is Base64 SubjectPublicKeyInfo; ExecutableSupport tells the gateway that the
/// player reads executable rules.
/// </summary>
public sealed record PlaybackSafetyBootstrap(string DeviceKey, int RulesVersion, bool ExecutableSupport);

/// <summary>
/// A signed ticket and the policy sealed to the device key.
/// </summary>
public sealed record PlaybackSafetyPackage(string Ticket, string Policy);

public sealed record PlaybackSafetyTicket(string PolicyDigest, string Scope, string DeviceKey);

public sealed record PlaybackSafetyPolicy(
    int Version,
    string Challenge,
    string Mode,
    WindowsPlaybackRules? Rules,
    string EvidenceKey,
    string Scope,
    string DeviceKey,
    string Application,
    long CatalogRevision,
    DateTimeOffset ExpiresAt);

public sealed record PlaybackSafetyEvaluation(string Ticket, string Evidence, string Proof);

public sealed record PlaybackSafetyAuthorization(string Permit);

public sealed record PlaybackSafetyVerdict(
    string Scope,
    string DeviceKey,
    string Application,
    int Version,
    long CatalogRevision,
    string Mode,
    string Outcome,
    DateTimeOffset ExpiresAt);

public static class PlaybackSafetyProtocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Without rules there is nothing to decide, so playback is allowed.
    /// </summary>
    public static string Classify(PlaybackSafetyEvidence evidence, string mode, WindowsPlaybackRules? rules)
        => rules is null ? "allowed" : WindowsPlaybackDecision.Evaluate(evidence, rules, mode).Outcome;

    /// <summary>
    /// Hybrid encryption: a fresh AES-256-GCM key wrapped with RSA-OAEP-SHA256. The envelope is
    /// the wrapped key's length (2 bytes, big-endian), the wrapped key, the 12-byte nonce, the
    /// 16-byte tag and the ciphertext; the purpose is bound as associated data.
    /// </summary>
    public static string Seal<T>(T value, string purpose, RSA recipient)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var wrapped = recipient.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
            var envelope = new byte[2 + wrapped.Length + 12 + 16 + plain.Length];
            BinaryPrimitives.WriteUInt16BigEndian(envelope, (ushort)wrapped.Length);
            wrapped.CopyTo(envelope, 2);
            var nonce = envelope.AsSpan(2 + wrapped.Length, 12);
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(nonce, plain, envelope.AsSpan(2 + wrapped.Length + 28), envelope.AsSpan(2 + wrapped.Length + 12, 16), Label("SEAL", purpose));
            return Convert.ToBase64String(envelope);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static T Open<T>(string sealedValue, string purpose, RSA privateKey)
    {
        var envelope = EnvelopeBytes(sealedValue);
        if (envelope.Length < 2) throw new CryptographicException("Invalid sealed value.");
        var wrappedLength = BinaryPrimitives.ReadUInt16BigEndian(envelope);
        if (envelope.Length < 2 + wrappedLength + 28) throw new CryptographicException("Invalid sealed value.");
        var key = privateKey.Decrypt(envelope.AsSpan(2, wrappedLength).ToArray(), RSAEncryptionPadding.OaepSHA256);
        var cipher = envelope.AsSpan(2 + wrappedLength + 28);
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(envelope.AsSpan(2 + wrappedLength, 12), cipher, envelope.AsSpan(2 + wrappedLength + 12, 16), plain, Label("SEAL", purpose));
            return JsonSerializer.Deserialize<T>(plain, Json) ?? throw new CryptographicException("Empty sealed value.");
        }
        catch (JsonException error)
        {
            throw new CryptographicException("Invalid sealed value.", error);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// The decoded envelope of a sealed value, which is what a proof signs.
    /// </summary>
    public static byte[] EnvelopeBytes(string sealedValue)
    {
        try { return Convert.FromBase64String(sealedValue); }
        catch (FormatException error) { throw new CryptographicException("Invalid sealed value.", error); }
    }

    /// <summary>
    /// RSA-PSS SHA-256 by the device key over the purpose, the token it answers and the SHA-256
    /// of the data, as Base64.
    /// </summary>
    public static string SignProof(RSA device, string purpose, string token, byte[] data)
        => Convert.ToBase64String(device.SignData(
            Encoding.UTF8.GetBytes($"MISAVEX-PLAYBACK-SAFETY-PROOF/1\n{purpose}\n{token}\n{Convert.ToHexStringLower(SHA256.HashData(data))}"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    /// <summary>
    /// A token is base64url JSON, '.', and the base64url P1363 ECDSA P-256 signature over the
    /// purpose label and the JSON bytes.
    /// </summary>
    public static T Verify<T>(string signed, string purpose, ECDsa signer)
    {
        var parts = signed.Split('.');
        if (parts.Length != 2) throw new CryptographicException("Invalid signed token.");
        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            if (!signer.VerifyData((byte[])[.. Label("TOKEN", purpose), .. payload], Base64Url.DecodeFromChars(parts[1]),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new CryptographicException("Invalid token signature.");
            return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new CryptographicException("Empty signed token.");
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            throw new CryptographicException("Invalid signed token.", error);
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the value's JSON form.
    /// </summary>
    public static string Digest<T>(T value)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));

    static byte[] Label(string kind, string purpose) => Encoding.UTF8.GetBytes($"MISAVEX-PLAYBACK-SAFETY-{kind}/1\n{purpose}\n");
}

using System.Security.Cryptography;

namespace MisaVex.ProtectedContent.Core;

/// <summary>
/// The exact payload bytes as Base64 and the P1363 ECDSA signature over them.
/// </summary>
public sealed record SignedContentLicense(string PayloadBase64, string SignatureBase64);

public sealed record PdfRights(bool View, bool Offline, bool Print, bool Copy);

public sealed record ContentLicensePayload(
    int Version,
    Guid LicenseId,
    Guid EnvironmentId,
    Guid SessionId,
    Guid ContentId,
    Guid ReleaseId,
    long PlaintextBytes,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    PdfRights Rights,
    string DeviceFingerprint,
    string CiphertextSha256,
    string EncryptedKeyBase64,
    string Watermark,
    WindowsPlaybackRules? SafePolicy,
    string Assurance);

/// <summary>
/// A licence that is not yet valid or has expired; other licence failures are plain
/// CryptographicExceptions.
/// </summary>
public sealed class PdfLicenseTimeException() : CryptographicException("License is not valid at this time.");

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MisaVex.Packager.Shared;

/// <summary>
/// A detached RSA-PSS signature over the exact release-manifest bytes.
/// Verifying the original bytes avoids JSON re-serialization ambiguities and
/// leaves future manifests free to add signed fields without breaking older
/// clients. The public key is embedded into each application build.
/// </summary>
public sealed record SignedPackagerRelease(string Payload, string Signature);

/// <summary>One updatable Packager package as served by the release channel.</summary>
public sealed record PackagerRelease(
    int SchemaVersion,
    string Version,
    string Runtime,
    string Flavor,
    string Url,
    long Bytes,
    string Sha256,
    DateTimeOffset PublishedAt,
    string InventorySha256);

/// <summary>
/// The complete update policy: a revision, a mode and the signed release.
/// </summary>
public sealed record PackagerUpdatePolicy(
    long Revision,
    string Mode,
    SignedPackagerRelease Release);

/// <summary>
/// Verification and strict validation for signed release metadata. It is pure
/// and therefore exhaustively testable without a network connection.
/// </summary>
public static partial class PackagerReleaseTrust
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The build-pinned RSA public key used to trust the release channel.</summary>
    public static string PublicKey
    {
        get
        {
            using var stream = typeof(PackagerReleaseTrust).Assembly
                .GetManifestResourceStream("MisaVex.Packager.UpdatePublicKey.pem")
                ?? throw new InvalidOperationException(
                    "The trusted release verification key is missing.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    public static PackagerRelease Verify(SignedPackagerRelease? signed, string? publicKey = null)
    {
        var payload = VerifyPayload(signed, publicKey);
        var release = JsonSerializer.Deserialize<PackagerRelease>(payload, Json)
            ?? throw new InvalidDataException("Empty release.");
        // Validation runs only after the signature passed, so no unauthenticated field is trusted.
        Validate(release);
        return release;
    }

    /// <summary>
    /// Verifies the detached signature and returns the exact bytes that were
    /// authenticated. Callers that persist release state should persist these
    /// raw bytes rather than re-serializing a parsed object.
    /// </summary>
    public static byte[] VerifyPayload(SignedPackagerRelease? signed, string? publicKey = null)
    {
        // Limits apply to Base64 text length, so the decoded payload is at most 12 KiB; empty or
        // oversized input fails before any decoding or key import.
        if (signed is null || string.IsNullOrEmpty(signed.Payload)
            || string.IsNullOrEmpty(signed.Signature)
            || signed.Payload.Length > 16 * 1024 || signed.Signature.Length > 2 * 1024)
            throw new InvalidDataException("Release manifest is invalid or exceeds the limit.");
        // Bad Base64 in either field throws FormatException, not InvalidDataException.
        byte[] payload = Convert.FromBase64String(signed.Payload);
        using var rsa = RSA.Create();
        // A null key falls back to the embedded PEM resource; tests can pass their own key.
        rsa.ImportFromPem((publicKey ?? PublicKey).AsSpan());
        // PSS with SHA-256 must match the signer exactly, or every release is rejected.
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("Release signature verification failed.");
        return payload;
    }

    public static void Validate(PackagerRelease release)
    {
        // Exact host, default port and no user info, query or fragment keep the download on one
        // fixed HTTPS origin.
        static bool HttpsCdn(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            uri.Host == "release-cdn.example" &&
            uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Query.Length == 0 &&
            uri.Fragment.Length == 0 &&
            (uri.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal) ||
             uri.AbsolutePath.EndsWith(".tar.gz", StringComparison.Ordinal));

        var invalid =
            release.SchemaVersion != 1 || !SafeVersion().IsMatch(release.Version) ||
            release.Runtime is not ("win-x64" or "linux-x64") ||
            release.Flavor is not ("cli" or "suite") ||
            // The optional desktop suite ships only on win-x64. Reject any
            // other runtime/flavor combination instead of installing a package
            // the current runtime cannot launch.
            (release.Flavor == "suite" && release.Runtime != "win-x64") ||
            release.Bytes is <= 0 or > 1024L * 1024 * 1024 ||
            !Hash().IsMatch(release.Sha256 ?? "") ||
            !Hash().IsMatch(release.InventorySha256 ?? "") ||
            !HttpsCdn(release.Url);
        if (invalid)
            throw new InvalidDataException("Unsupported release manifest.");
    }

    /// <summary>
    /// Accepts "1.2.3" or "1.2.3-rc.1"; the suffix starts with a letter or digit and has at most 51
    /// characters.
    /// </summary>
    [GeneratedRegex("^\\d+\\.\\d+\\.\\d+(?:-[A-Za-z0-9][A-Za-z0-9.-]{0,50})?$")]
    private static partial Regex SafeVersion();

    /// <summary>
    /// Lowercase hex only, so an uppercase digest is rejected.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$")]
    private static partial Regex Hash();
}

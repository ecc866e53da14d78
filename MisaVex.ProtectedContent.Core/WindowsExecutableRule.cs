/*
 * Describes a rule that identifies an executable in one of three ways: by SHA-256 with file size,
 * by signer digest together with names, or by names alone. Valid enforces the allowed
 * combinations, and SameIdentity compares rules of the same kind.
 */
using System.Text.Json.Serialization;

namespace MisaVex.ProtectedContent.Core;

public sealed record WindowsExecutableRule(
    string? OriginalFilename,
    string? ProductName,
    string? SignerSha256,
    string? Sha256,
    long? FileSize = null,
    bool Enabled = true)
{
    public const int MaximumSampleBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Sha256 takes precedence over SignerSha256. The property is not serialized.
    /// </summary>
    [JsonIgnore]
    public string MatchKind => Sha256 is null ? SignerSha256 is null ? "metadata" : "signer" : "sha256";

    /// <summary>
    /// Without Sha256, both names are required and FileSize must be null. With Sha256, the size
    /// must be between 1 byte and 64 MiB.
    /// </summary>
    public bool Valid()
        => (OriginalFilename is null || ValidText(OriginalFilename, 64))
            && (ProductName is null || ValidText(ProductName, 128))
            && (SignerSha256 is null || IsDigest(SignerSha256))
            && (Sha256 is null
                ? FileSize is null && OriginalFilename is not null && ProductName is not null
                : IsDigest(Sha256) && FileSize is > 0 and <= MaximumSampleBytes);

    public bool MatchesMetadata(string? originalFilename, string? productName)
        => string.Equals(OriginalFilename, originalFilename, StringComparison.OrdinalIgnoreCase)
            && string.Equals(ProductName, productName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Enabled is ignored, and so is FileSize. Name and digest comparisons are case-insensitive.
    /// </summary>
    public bool SameIdentity(WindowsExecutableRule other)
    {
        if (MatchKind != other.MatchKind) return false;
        if (Sha256 is null)
            return other.OriginalFilename is not null
                && other.ProductName is not null
                && MatchesMetadata(other.OriginalFilename, other.ProductName)
                && string.Equals(SignerSha256, other.SignerSha256, StringComparison.OrdinalIgnoreCase);
        return string.Equals(Sha256, other.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ValidText(string value, int maximum)
        => value.Length > 0 && value.Length <= maximum && value == value.Trim() && !value.Any(char.IsControl);

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters in either case.
    /// </summary>
    private static bool IsDigest(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit);
}

namespace MisaVex.Packager.Shared;

/// <summary>
/// Produces a portable backing-content identifier from a human title.
/// </summary>
/// <remarks>
/// Arbitrary product/console names can contain spaces or non-Latin characters, so
/// the name is reduced to ASCII letters, digits, '-', '.' and '_'.
/// </remarks>
public static class ContentIdentifier
{
    public static string FromName(string value)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var trimmed = value.Trim();
        var builder = new System.Text.StringBuilder();

        foreach (var ch in trimmed)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')
            {
                builder.Append(ch);
                continue;
            }

            // Each run of other characters becomes one '-', and none is added at the start.
            if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        var normalized = builder.ToString().Trim('-', '.', '_');
        // Separators that stood around dropped characters can leave "--".
        while (normalized.Contains("--", System.StringComparison.Ordinal))
        {
            normalized = normalized.Replace("--", "-", System.StringComparison.Ordinal);
        }

        // A title with no allowed characters, such as "日本", becomes "video" plus a hash.
        if (normalized.Length == 0)
        {
            normalized = "video";
        }

        // A title already made only of allowed characters, and short enough, is returned
        // unchanged; any other title gets a hash of the trimmed title so that distinct titles stay
        // distinct.
        if (normalized == trimmed && normalized.Length <= 128)
        {
            return normalized;
        }

        // Preserve a deterministic disambiguator even for different
        // names that collapse to the same URL-safe prefix.
        var hash = System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(trimmed))).Substring(0, 12).ToLowerInvariant();
        // Keeps at most 115 characters, so with "-" and the 12-character hash the result is at
        // most 128 characters. Trailing separators are trimmed again because the cut may end on
        // one.
        return normalized[..System.Math.Min(normalized.Length, 128 - 13)].TrimEnd('-', '.', '_') + "-" + hash;
    }
}

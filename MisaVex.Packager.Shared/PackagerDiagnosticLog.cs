/*
 * Keeps an append-only diagnostic log file that every write passes through a redaction step, which
 * masks registered secret strings and common credential patterns before anything reaches disk. The
 * constructor makes sure the file exists and writes a header about the runtime and OS. Each Write
 * call first checks whether the log has grown past its size limit and rotates it. A single lock
 * object protects both the secret set and file access, so RegisterSecrets, Redact and Write can be
 * called from several threads.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace MisaVex.Packager.Shared;

public sealed partial class PackagerDiagnosticLog
{
    public string Path { get; }
    private readonly object _sync = new();
    private readonly HashSet<string> _secrets = new(StringComparer.Ordinal);

    public PackagerDiagnosticLog(string path, string version)
    {
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Opening in Append mode creates a missing file without truncating one that already
        // exists.
        using (File.Open(Path, FileMode.Append, FileAccess.Write, FileShare.Read)) { }
        Write($"MISAVEX Packager {version}; .NET {Environment.Version}; {RuntimeInformation.FrameworkDescription}");
        Write($"OS: {RuntimeInformation.OSDescription}; OS architecture: {RuntimeInformation.OSArchitecture}; process: {RuntimeInformation.ProcessArchitecture}; PID: {Environment.ProcessId}");
    }

    public static string NewPath() => System.IO.Path.Combine(PackagerLocalState.LogDirectory, $"packager-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():D}.log");

    public void RegisterSecrets(IEnumerable<string> secrets)
    {
        // Blank or whitespace entries are ignored; the ordinal set collapses duplicates.
        lock (_sync) foreach (var s in secrets) if (!string.IsNullOrWhiteSpace(s)) _secrets.Add(s);
    }

    public string Redact(string value)
    {
        lock (_sync)
        {
            // Longest secrets are replaced first, so a secret that contains a shorter registered
            // secret is masked whole and not left partly visible.
            foreach (var secret in _secrets.OrderByDescending(s => s.Length)) value = value.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
            value = SecretField().Replace(value, "$1[REDACTED]");
            value = Bearer().Replace(value, "Bearer [REDACTED]");
            // Query strings are masked except on one fixed URL, which is compared after trailing
            // punctuation is trimmed so it survives inside sentences.
            value = UrlQuery().Replace(value, match => match.Value.TrimEnd('.', ',', ')') == "https://portal.example/console/usage-billing?upgradeHosting=1" ? match.Value : match.Groups[1].Value + "?[REDACTED]");
            return KeyMaterial().Replace(value, "[REDACTED]");
        }
    }

    public void Write(string value)
    {
        lock (_sync)
        {
            try
            {
                // 16777216 bytes is 16 MiB. Rotation runs from index 4 down to 1: .3 to .4, .2 to
                // .3, .1 to .2, then the live file to .1. This keeps at most four older files, and
                // the oldest is overwritten.
                if (File.Exists(Path) && new FileInfo(Path).Length >= 16777216L)
                    for (var index = 4; index >= 1; index--)
                    {
                        var source = index == 1 ? Path : Path + "." + (index - 1);
                        if (File.Exists(source)) File.Move(source, Path + "." + index, true);
                    }
                File.AppendAllText(Path, $"{DateTimeOffset.UtcNow:O} {Redact(value)}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Link(string label, string path) => Write(label + ": " + System.IO.Path.GetFullPath(path));

    /// <summary>
    /// Blank or empty input produces the fixed fallback text.
    /// </summary>
    public static string Summary(string value, int limit = 320)
    {
        // Returns the first non-blank line, cut to limit characters plus an ellipsis; blank or
        // empty input yields the fixed fallback text.
        var first = value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? "Packaging failed.";
        return first.Length <= limit ? first : first[..limit] + "…";
    }

    [GeneratedRegex(@"((?:password|access[_-]?key|kms[_-]?token|packaging[_-]?token|token|secret|key)\""?\s*[:=]\s*\""?)[^\s,;\""<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretField();
    [GeneratedRegex(@"Bearer\s+[^\s\""<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex Bearer();
    [GeneratedRegex(@"(https?://[^\s?\""<>]+)\?[^\s\""<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlQuery();
    /// <summary>
    /// Matches runs of 32 or more hex digits with no letter or digit on either side, as well as
    /// whole PlainValue elements with an optional namespace prefix.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])[0-9a-fA-F]{32,}(?![A-Za-z0-9])|<(?:\w+:)?PlainValue>.*?</(?:\w+:)?PlainValue>", RegexOptions.Singleline)]
    private static partial Regex KeyMaterial();
}

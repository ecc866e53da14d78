/*
 * Translates English UI strings into the embedded zh-Hans or es message packs and stores the
 * user's language choice. Exact keys are looked up directly. Keys that contain {n} placeholders
 * are compiled into anchored patterns, so an already-formatted English string can be matched and
 * reformatted in the target language. Multi-line text and "file.ext: message" strings are split
 * and translated piece by piece. Select updates the shared Locale state and raises Changed.
 * Initialize should run first so that later Select calls persist to a file.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MisaVex.Packager.Shared;

public static partial class PackagerLanguage
{
    private static string? _path;
    private static readonly Dictionary<string, Dictionary<string, string>> Packs = LoadPacks();
    /// <summary>
    /// Placeholder keys are ordered by the length of their literal text, longest first, so more
    /// specific templates are tried before looser ones.
    /// </summary>
    private static readonly Dictionary<string, Rule[]> Rules = Packs.ToDictionary(pair => pair.Key, pair => pair.Value.Where(message => Regex.IsMatch(message.Key, @"\{\d+\}")).OrderByDescending(message => Regex.Replace(message.Key, @"\{\d+\}", "").Length).Select(message => {
        var indexes = Regex.Matches(message.Key, @"\{(\d+)\}").Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)).Distinct().ToArray();
        var pattern = Regex.Escape(message.Key);
        // Regex.Escape escapes "{" but not "}", so a placeholder appears as \{n} in the escaped
        // key. Each one becomes a lazy named group, for example "Output {0} of {1} · {2}" turns
        // into groups v0, v1 and v2.
        foreach (var index in indexes) pattern = pattern.Replace(@"\{" + index + "}", $"(?<v{index}>.*?)", StringComparison.Ordinal);
        // ArgumentCount is the highest index plus one. Prefix is the literal text before the first
        // brace and serves as a cheap filter before running the regex.
        return new Rule(new("\\A" + pattern + "\\z", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)), message.Key, message.Value, indexes.Max() + 1, message.Key[..message.Key.IndexOf('{')]);
    }).ToArray());
    private static readonly Regex MediaMessage = new("\\A(?<file>.*\\.(?:mp4|mkv|mov|m4v|webm|mp3|aac|m4a|wav|flac|ogg|pdf)): (?<message>.+)\\z", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    private static string _preference = "system";
    public static string Locale { get; private set; } = ResolveLocale(CultureInfo.CurrentUICulture.Name);
    public static string Preference => _preference;
    public static event Action? Changed;

    /// <summary>
    /// "zh-TW" maps to "zh-Hans" and "es-MX" maps to "es". Any other culture, including null, falls
    /// back to "en".
    /// </summary>
    public static string ResolveLocale(string culture) => culture?.Split('-')[0].ToLowerInvariant() switch { "zh" => "zh-Hans", "es" => "es", _ => "en" };
    public static void WritePreference(string path, string preference) {
        if (preference is not ("system" or "en" or "zh-Hans" or "es")) throw new ArgumentException("Unsupported UI language.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The preference is written to a uniquely named temporary file and then moved over the
        // target. If the write or move fails, the finally block removes the leftover temporary
        // file.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(new PreferenceRecord(preference))); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void Initialize(string? path = null)
    {
        if (path is null) PackagerLocalState.EnsureMigrated();
        _path = path ?? Path.Combine(PackagerLocalState.ConfigurationDirectory, "ui-language.json");
        // The stored preference is applied without writing it straight back to the file.
        Select(ReadPreference(_path), false);
    }
    public static void Select(string preference, bool persist = true)
    {
        if (preference is not ("system" or "en" or "zh-Hans" or "es")) throw new ArgumentException("Unsupported UI language.");
        // The preference is written before any in-memory state changes, so a failed write leaves
        // the current language untouched.
        if (persist && _path is not null) WritePreference(_path, preference);
        _preference = preference;
        Locale = preference == "system" ? ResolveLocale(CultureInfo.CurrentUICulture.Name) : preference;
        Changed?.Invoke();
    }
    public static string Text(string source, string? locale = null) => Translate(source, locale ?? Locale, 0);
    private static string Translate(string source, string locale, int depth)
    {
        // "en" has no pack, so English text is returned unchanged. The depth limit stops runaway
        // recursion through nested translations, and the length limit skips very large inputs.
        if (!Packs.TryGetValue(locale, out var pack) || depth > 5 || source.Length > 8192) return source;
        if (pack.TryGetValue(source, out var exact)) return exact;
        if (source.Contains('\n')) return string.Join(Environment.NewLine, source.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(line => Translate(line, locale, depth + 1)));
        foreach (var rule in Rules[locale])
        {
            if (!source.StartsWith(rule.Prefix, StringComparison.Ordinal)) continue;
            Match match;
            // Each pattern has a 50 ms timeout, and a rule that times out is skipped rather than
            // failing the whole translation.
            try { match = rule.Pattern.Match(source); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            var values = Enumerable.Range(0, rule.ArgumentCount).Select(index => (object)match.Groups["v" + index].Value).ToArray();
            // In these templates one argument is itself a UI message, so it is translated
            // recursively before the outer template is formatted.
            if (rule.Source.StartsWith("{0} · {1}%", StringComparison.Ordinal) || rule.Source == "ERROR  {0}") values[0] = Translate((string)values[0], locale, depth + 1);
            if (rule.Source == "Output {0} of {1} · {2}") values[2] = Translate((string)values[2], locale, depth + 1);
            if (rule.Source == "Packaging failed for {0}. {1} Open the diagnostic log for details.") values[1] = Translate((string)values[1], locale, depth + 1);
            if (rule.Source == "Workflow: {0}; outputs: {1}") {
                var workflow = (string)values[0];
                // Internal workflow identifiers are mapped to their English display names first,
                // so the pack can translate them.
                var displayName = workflow switch { "fully-customized-parameters" => "Fully Customized Parameters", "encode-source" => "Encode source", "pre-encoded" => "Pre-encoded renditions", "legacy-pre-encoded" => "Legacy pre-encoded renditions", _ => workflow };
                values[0] = Translate(displayName, locale, depth + 1);
            }
            return string.Format(CultureInfo.CurrentCulture, rule.Target, values);
        }
        Match media;
        try { media = MediaMessage.Match(source); }
        catch (RegexMatchTimeoutException) { return source; }
        // For a recognised media or PDF file name, the name is kept as is and only the message
        // after ": " is translated.
        return media.Success ? media.Groups["file"].Value + ": " + Translate(media.Groups["message"].Value, locale, depth + 1) : source;
    }
    public static string Format(string source, params object[] values) => string.Format(CultureInfo.CurrentCulture, Text(source), values);
    /// <summary>
    /// Only "zh-Hans" and "es" are loaded, so any other locale makes the dictionary indexer throw.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Messages(string locale) => Packs[locale];
    private static Dictionary<string, Dictionary<string, string>> LoadPacks()
    {
        var assembly = typeof(PackagerLanguage).Assembly;
        // Each pack is a JSON object of English source text to translated text, read from an
        // embedded resource named after the locale.
        return new[] { "zh-Hans", "es" }.ToDictionary(locale => locale, locale => { using var stream = assembly.GetManifestResourceStream($"MisaVex.Packager.Localization.{locale}.json")!; return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!; });
    }
    private sealed record Rule(Regex Pattern, string Source, string Target, int ArgumentCount, string Prefix);
    private sealed record PreferenceRecord(string Language);
}

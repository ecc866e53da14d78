using System.Text.Json;

namespace MisaVex.Packager.Shared;

public static partial class PackagerLanguage
{
    /// <summary>
    /// Reads back what WritePreference wrote; a missing, unreadable or unsupported file means
    /// "system".
    /// </summary>
    private static string ReadPreference(string path)
    {
        try
        {
            var language = JsonSerializer.Deserialize<PreferenceRecord>(File.ReadAllText(path))?.Language;
            return language is "system" or "en" or "zh-Hans" or "es" ? language : "system";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return "system";
        }
    }
}

/*
 * Turns one line of packager CLI output into a progress event. A line that parses as a JSON object
 * gives a structured event with its message, phase, type and percent; invalid JSON, arrays and
 * scalars give a plain-text event holding the raw line.
 */
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>
/// A single progress event emitted by the native packager CLI. A line that
/// holds one JSON object is read as a structured event; otherwise the line is
/// treated as free-form text.
/// </summary>
public sealed record PackagerProgressEvent(
    string Message,
    int? Percent,
    string? Phase,
    string? Type,
    bool IsStructured);

public static class PackagerProgressEventParser
{
    public static PackagerProgressEvent Parse(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        try
        {
            // Non-JSON text makes Parse throw JsonException, which the catch turns into plain
            // text.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return PlainText(line);
            }

            // A missing or non-string "message" falls back to the raw line.
            var message = StringProperty(root, "message") ?? line;
            var phase = StringProperty(root, "phase");
            var type = StringProperty(root, "type");
            int? percent = null;
            // Percent is set only for a JSON number that fits Int32 exactly: 42 gives 42, while
            // 42.5 or "42" leave it null.
            if (root.TryGetProperty("percent", out var p) &&
                p.ValueKind == JsonValueKind.Number &&
                p.TryGetInt32(out var value))
            {
                percent = value;
            }

            return new PackagerProgressEvent(message, percent, phase, type, IsStructured: true);
        }
        catch (JsonException)
        {
            return PlainText(line);
        }
    }

    private static string? StringProperty(JsonElement root, string name)
    {
        // An absent property and a non-string value, such as a number or JSON null, both give
        // null.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private static PackagerProgressEvent PlainText(string line) =>
        new(line, Percent: null, Phase: null, Type: null, IsStructured: false);
}

/*
 * Holds one diagnostic event reported by a Windows app, read from JSON that must not carry unknown
 * members. IsValid checks each field against fixed allow-lists, then applies cross-field rules,
 * judging the timestamp against a caller-supplied current time. The constants name an ingest path,
 * a size limit and the retention window that IsValid uses.
 */
using System.Text.Json.Serialization;

namespace MisaVex.ProtectedContent.Core;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsAppDiagnostic(
    Guid RunId,
    int Sequence,
    string App,
    string Build,
    DateTimeOffset ObservedAt,
    string Event,
    string State,
    string? VmFamily = null,
    string? SafetyOutcome = null,
    string? Failure = null,
    int? ErrorCode = null)
{
    public const string IngestPath = "/api/v1/windows-diagnostics";
    public const int MaximumBytes = 2 * 1024;
    public static readonly TimeSpan Retention = TimeSpan.FromHours(72);

    /// <summary>
    /// Matching is exact and case-sensitive, so "PDF-Reader" is rejected.
    /// </summary>
    public static bool IsApp(string? value) =>
        value is "playready-player" or "pdf-reader";

    /// <summary>
    /// Build must round-trip through Version, so "1.2.0" passes but "01.2" fails because it
    /// reprints as "1.2". ObservedAt may lie up to 72 hours before now and up to 5 minutes after
    /// it. An ErrorCode needs a Failure. A crash must be an error state with an unhandled-exception
    /// or renderer-crash failure. A renderer-crash is allowed only for the player app in error
    /// state. An interrupted-session must be an exit in error state with no ErrorCode.
    /// </summary>
    public bool IsValid(DateTimeOffset now) =>
        RunId != Guid.Empty &&
        Sequence > 0 &&
        IsApp(App) &&
        Build is { Length: > 0 and <= 32 } &&
        Version.TryParse(Build, out var version) && version.ToString() == Build &&
        ObservedAt >= now - Retention &&
        ObservedAt <= now.AddMinutes(5) &&
        Event is "startup" or "status" or "heartbeat" or "exit" or "crash" &&
        State is "starting" or "ready" or "error" or
            "opening" or "playing" or "reading" or "stopped" or "paused" &&
        (App != "pdf-reader" || State is not ("playing" or "paused")) &&
        (App != "playready-player" || State != "reading") &&
        VmFamily is null or "hyper-v" or "vmware" or "virtualbox" or "qemu-kvm" or "parallels" &&
        SafetyOutcome is null or "allowed" or "would-block" or "blocked" &&
        Failure is null or "app-startup" or
            "pdf-renewal" or
            "renderer-setup" or "renderer-error" or "renderer-crash" or "renderer-unavailable" or
            "playready-license" or "playback-open" or "pdf-open" or "pdf-render" or
            "unhandled-exception" or "interrupted-session" &&
        !(ErrorCode.HasValue && Failure is null) &&
        (Event != "crash" || (State == "error" && Failure is "unhandled-exception" or "renderer-crash")) &&
        (Failure != "renderer-crash" || (App == "playready-player" && State == "error")) &&
        (Failure != "interrupted-session" || (Event == "exit" && State == "error" && !ErrorCode.HasValue));
}

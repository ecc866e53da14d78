/*
 * Reports one application run to a diagnostics endpoint as numbered, timestamped records that
 * share one random run id. Each Send builds its record at once and chains the POST onto the
 * previous one, so posts go out one at a time in sequence order and failures are dropped. Update
 * suppresses repeats of the last status. Dispose sends an exit record and waits up to three
 * seconds for the chain to finish.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.WindowsDiagnostics;

/// <summary>
/// Sends one run's WindowsAppDiagnostic reports to the diagnostics ingest: startup, each change
/// of the reported state, crashes and exit. Sending is best effort, in order, and never blocks the
/// caller.
/// </summary>
internal sealed class WindowsAppDiagnosticSession : IDisposable
{
    static readonly Uri Ingest = new("https://api6.player-service.example" + WindowsAppDiagnostic.IngestPath);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    readonly object sync = new();
    readonly string app;
    readonly string build;
    Task sending = Task.CompletedTask;
    /// <summary>
    /// Incremented before use, so the startup record carries 1.
    /// </summary>
    int sequence;
    (string State, string? VmFamily, string? SafetyOutcome, string? Failure, int? ErrorCode)? reported;

    WindowsAppDiagnosticSession(string app, string build)
    {
        this.app = app;
        this.build = build;
    }

    internal Guid RunId { get; } = Guid.NewGuid();

    internal static WindowsAppDiagnosticSession? Start(string app, Version? build)
    {
        // App names that WindowsAppDiagnostic does not accept get no session, so callers must
        // handle null.
        if (!WindowsAppDiagnostic.IsApp(app)) return null;
        // A missing build version is sent as "0.0".
        var session = new WindowsAppDiagnosticSession(app, build?.ToString() ?? "0.0");
        session.Send("startup", "starting");
        return session;
    }

    /// <summary>
    /// Reports a status only when any of its values differs from the last one reported.
    /// </summary>
    internal void Update(string state, string? vmFamily = null, string? safetyOutcome = null, string? errorClass = null, int? errorCode = null)
    {
        lock (sync)
        {
            // The tuples are compared field by field. The check and the assignment share one lock,
            // so two identical updates cannot both send.
            if (reported == (state, vmFamily, safetyOutcome, errorClass, errorCode)) return;
            reported = (state, vmFamily, safetyOutcome, errorClass, errorCode);
        }
        Send("status", state, vmFamily, safetyOutcome, errorClass, errorCode);
    }

    internal void RecordUnhandledException(Exception error) =>
        Send("crash", "error", failure: "unhandled-exception", errorCode: error.HResult);

    internal void RecordRendererCrash(int code) =>
        Send("crash", "error", failure: "renderer-crash", errorCode: code);

    internal Control CreateReportButton(Form owner)
    {
        var button = new Button { Text = "Copy diagnostic report ID", AutoSize = true, FlatStyle = FlatStyle.Flat };
        button.Click += (_, _) =>
        {
            // This is the same id every record of the run carries, so support can find these
            // reports with it.
            Clipboard.SetText(RunId.ToString("D"));
            MessageBox.Show(owner, $"Diagnostic report ID {RunId:D} copied. Share it with support.", owner.Text);
        };
        return button;
    }

    void Send(string kind, string state, string? vmFamily = null, string? safetyOutcome = null, string? failure = null, int? errorCode = null)
    {
        // The sequence number and timestamp are fixed when Send is called, not when the post later
        // runs.
        var report = new WindowsAppDiagnostic(RunId, Interlocked.Increment(ref sequence), app, build, DateTimeOffset.UtcNow,
            kind, state, vmFamily, safetyOutcome, failure, errorCode);
        lock (sync)
            sending = sending.ContinueWith(async _ =>
            {
                try
                {
                    // The response is disposed unread. Any other exception faults only this link,
                    // because later links run regardless.
                    using var response = await http.PostAsJsonAsync(Ingest, report, Json);
                }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { }
            }, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Reports the exit and gives pending reports a short time to go out.
    /// </summary>
    public void Dispose()
    {
        // The exit state is "error" only if the last status update reported error; crash records
        // do not change it.
        Send("exit", reported?.State == "error" ? "error" : "stopped");
        Task pending;
        lock (sync) pending = sending;
        // Waits at most three seconds. Posts still pending after that are cut off when the client
        // is disposed.
        pending.Wait(TimeSpan.FromSeconds(3));
        http.Dispose();
    }
}

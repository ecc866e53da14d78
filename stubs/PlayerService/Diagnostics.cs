// STAND-IN for the diagnostics ingest of the playback API (api6.player-service.example): keeps the
// reports that pass WindowsAppDiagnostic.IsValid and refuses others.
using System.Collections.Concurrent;
using System.Text.Json;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.Stubs.PlayerService;

static class Diagnostics
{
    static readonly ConcurrentQueue<WindowsAppDiagnostic> Reports = new();

    public static void Map(WebApplication app)
    {
        app.MapPost(WindowsAppDiagnostic.IngestPath, async (HttpContext context) =>
        {
            WindowsAppDiagnostic? report;
            try
            {
                using var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body);
                if (body.Length > WindowsAppDiagnostic.MaximumBytes) return Results.StatusCode(413);
                report = JsonSerializer.Deserialize<WindowsAppDiagnostic>(body.ToArray(), ContentLicenses.Json);
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
            if (report is null || !report.IsValid(DateTimeOffset.UtcNow)) return Results.BadRequest();
            Reports.Enqueue(report);
            Console.WriteLine($"diagnostic {report.RunId:D} #{report.Sequence}: {report.Event} {report.State}{(report.Failure is null ? "" : $" {report.Failure} {report.ErrorCode}")}");
            return Results.Accepted();
        }).RequireHost("api6.player-service.example");

        app.MapGet(WindowsAppDiagnostic.IngestPath + "/{runId:guid}", (Guid runId) =>
            Results.Json(Reports.Where(report => report.RunId == runId), ContentLicenses.Json)).RequireHost("api6.player-service.example");
    }
}

/*
 * Runs protected playback on Windows by starting a separately packaged renderer process and
 * driving it with newline-delimited JSON messages. OpenAsync needs a successful safety refresh
 * first. It then finds the highest verified renderer package, starts it inside View's window and
 * sends an open message. Two detached loops then read renderer messages and watch the safety
 * session. Every way out of playback goes through Stop, whose stopped flag lets only the first
 * stop raise events. DisposeAsync asks the renderer to stop and kills it if it lingers.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using MisaVex.ProtectedContent.Core;
using Windows.Management.Deployment;

namespace MisaVex.UniversalPlayer.Windows;

/// <summary>
/// Plays a protected title through the PlayReady renderer program, which presents into View and
/// speaks one JSON object per line over its standard input and output, while a
/// WindowsSafetySession keeps playback authorized.
/// </summary>
public sealed class WindowsUniversalPlayer : IAsyncDisposable
{
    /// <summary>
    /// The renderer package's Identity Name, "_", and the publisher id Windows derives from
    /// CN=Calvefen.
    /// </summary>
    public const string RendererPackageFamily = "MisaVex.PlayReadyRenderer_3bnnyn9zxyvqj";
    const string RendererExecutable = "MisaVex.PlayReadyRenderer.exe";

    readonly WindowsPlaybackConfiguration configuration;
    readonly WindowsSafetySession session;
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Serializes writes to the renderer's standard input, since Send is called from the reader
    /// loop, license tasks and public methods, which can overlap.
    /// </summary>
    readonly SemaphoreSlim writer = new(1);
    /// <summary>
    /// Redirects are not followed, so watermark fetches reach only the URL given.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
    Process? renderer;
    /// <summary>
    /// Set to 1 by the first stop or by disposal and never reset. It is read with Volatile and
    /// swapped with Interlocked across threads.
    /// </summary>
    int stopped;
    /// <summary>
    /// Attempt version of the watermark activated last. Expire and ClearWatermark ignore requests
    /// for older attempts.
    /// </summary>
    long? activeAttempt;
    /// <summary>
    /// When set by UpdateSafetyStatus, it replaces the session's own outcome in SafetyStatus.
    /// </summary>
    string? publisherSafetyStatus;

    public WindowsUniversalPlayer(WindowsPlaybackConfiguration configuration)
    {
        this.configuration = configuration;
        session = new WindowsSafetySession(configuration);
    }

    public event EventHandler<string>? StatusChanged;
    public event EventHandler? PlaybackStopped;

    public Control View { get; } = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
    public (string Kind, int? Code)? LastFailure { get; private set; }
    public string? SafetyDecision => session.LastDecision;
    public string SafetyStatus => publisherSafetyStatus ?? session.Outcome;
    public string? SafetyReason => session.Reason;
    public WindowsPlaybackSignals? Observations => session.LastSignals;
    public bool LicenseResponseReceived { get; private set; }
    public Size VideoSize { get; private set; }
    public bool IsPlaying { get; private set; }

    public async Task OpenAsync(CancellationToken ct)
    {
        // Without a valid authorization no process is started, and Stop(null) raises
        // PlaybackStopped without a status message.
        if (!await session.RefreshAsync(ct))
        {
            Stop(null);
            return;
        }
        var package = NewestRenderer();
        if (package is null)
        {
            Fail("renderer-setup", null);
            return;
        }
        var start = new ProcessStartInfo(Path.Combine(package, RendererExecutable))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add("--parent");
        // The renderer receives View's native window handle as an invariant decimal string.
        // Reading Handle creates the window handle if it does not exist yet.
        start.ArgumentList.Add(View.Handle.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture));
        try
        {
            // A null result from Process.Start goes down the same path as a launch error, so both
            // report renderer-unavailable.
            renderer = Process.Start(start) ?? throw new System.ComponentModel.Win32Exception();
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            Fail("renderer-unavailable", error.HResult);
            return;
        }
        await Send(new JsonObject
        {
            ["type"] = "open",
            ["manifestUrl"] = configuration.Manifest.AbsoluteUri,
            ["maximumHeight"] = configuration.MaximumHeight,
            ["maximumSoftwareHeight"] = configuration.MaximumSoftwareHeight,
            ["muted"] = configuration.StartMuted,
            ["watermark"] = configuration.Watermark is null ? null : JsonNode.Parse(configuration.Watermark),
        });
        // Neither loop is awaited. Both end through lifetime's cancellation or once stopped is
        // set.
        _ = Task.Run(() => ReadRenderer(renderer, lifetime.Token));
        _ = Task.Run(() => WatchSafety(lifetime.Token));
    }

    /// <summary>
    /// The install folder of the highest verified renderer package, or null when none is
    /// registered for this user.
    /// </summary>
    static string? NewestRenderer()
    {
        try
        {
            return new PackageManager().FindPackagesForUser("")
                .Where(package => package.Status.VerifyIsOK() && package.Id.FamilyName == RendererPackageFamily)
                .OrderByDescending(package => new Version(package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision))
                .Select(package => package.InstalledPath)
                .FirstOrDefault();
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // A failed package query counts as no renderer, which OpenAsync reports as
            // renderer-setup.
            return null;
        }
    }

    async Task ReadRenderer(Process process, CancellationToken ct)
    {
        try
        {
            // The loop ends when the renderer closes its output, and then the exit code decides
            // between a normal close and a crash.
            while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                using var message = JsonDocument.Parse(line);
                var root = message.RootElement;
                switch (root.GetProperty("type").GetString())
                {
                    case "license":
                        var challenge = Convert.FromBase64String(root.GetProperty("challenge").GetString()!);
                        var soapAction = root.TryGetProperty("soapAction", out var soap) ? soap.GetString() : null;
                        // Each license request runs on its own task so the loop keeps reading
                        // while the round trip is in flight.
                        _ = Task.Run(() => License(challenge, soapAction, ct));
                        break;
                    case "video":
                        VideoSize = new Size(root.GetProperty("width").GetInt32(), root.GetProperty("height").GetInt32());
                        break;
                    case "state":
                        IsPlaying = root.GetProperty("playing").GetBoolean();
                        // Each playing=true state tells the session that frames are being
                        // presented.
                        if (IsPlaying) session.Presented();
                        break;
                    case "error":
                        var code = root.GetProperty("code").GetInt32();
                        // An output-protection error is handed to the session before the failure
                        // is recorded.
                        if (code == WindowsPlaybackFailure.OutputProtectionNotSupported) await session.ReportOutputProtectionAsync();
                        Fail("renderer-error", code);
                        break;
                    case "ended":
                        IsPlaying = false;
                        Stop("Playback ended");
                        break;
                }
            }
            await process.WaitForExitAsync(ct);
            // After "ended" playback has already stopped, so neither of these reports again.
            if (process.ExitCode == 0) Stop("PlayReady renderer closed");
            else Fail("renderer-crash", process.ExitCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error) when (error is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or IOException)
        {
            // Malformed lines, missing properties or a broken pipe end playback as renderer-error
            // with the exception's HResult.
            Fail("renderer-error", error.HResult);
        }
    }

    async Task License(byte[] challenge, string? soapAction, CancellationToken ct)
    {
        try
        {
            var response = await session.AcquireAsync(challenge, soapAction, ct);
            // Set before the response is forwarded; it stays set even if forwarding fails, because
            // Send swallows write errors.
            LicenseResponseReceived = true;
            await Send(new JsonObject { ["type"] = "license", ["response"] = Convert.ToBase64String(response) });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error)
        {
            // An HTTP failure with a status reports that status, for example 403; any other error
            // reports its HResult.
            Fail("playready-license", error is HttpRequestException { StatusCode: { } status } ? (int)status : error.HResult);
        }
    }

    /// <summary>
    /// Checks once a second whether the remote refresh is due and the authorization still holds,
    /// and runs the local check every LocalCheckSeconds.
    /// </summary>
    async Task WatchSafety(CancellationToken ct)
    {
        // Stopwatch timestamps are in ticks, so the deadline is LocalCheckSeconds * Frequency
        // ticks ahead. For example, 30 seconds at 10,000,000 ticks per second is 300,000,000
        // ticks.
        var nextLocal = Stopwatch.GetTimestamp() + session.LocalCheckSeconds * Stopwatch.Frequency;
        try
        {
            // The loop also ends when another path has already set stopped.
            while (Volatile.Read(ref stopped) == 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                if (session.RefreshDue)
                {
                    try
                    {
                        if (!await session.RefreshAsync(ct))
                        {
                            Stop(null);
                            return;
                        }
                    }
                    catch (CryptographicException)
                    {
                        // A cryptographic failure ends playback at once, unlike the network and
                        // format errors below.
                        Stop("Playback authorization is invalid");
                        return;
                    }
                    catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException && !ct.IsCancellationRequested)
                    {
                        // A failed round trip is retried while the current authorization lasts.
                    }
                }
                if (Stopwatch.GetTimestamp() >= nextLocal)
                {
                    nextLocal = Stopwatch.GetTimestamp() + session.LocalCheckSeconds * Stopwatch.Frequency;
                    // Only the exact outcome "blocked" stops playback; any other outcome lets it
                    // continue.
                    if (session.CheckLocalOutcome() == "blocked")
                    {
                        Stop(null);
                        return;
                    }
                }
                // Checked every second, so a lapsed authorization stops playback within about a
                // second even while refreshes keep failing.
                if (!session.Authorized)
                {
                    Stop("Playback authorization expired");
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public void Expire(long attempt)
    {
        // An expiry for an attempt older than the active one is ignored. With no active attempt,
        // it always stops.
        if (activeAttempt is { } active && active > attempt) return;
        Stop("Playback authorization expired");
    }

    public void Revoke() => Stop("Playback authorization revoked");

    public async Task ActivateWatermarkAsync(string url, string authorization, int projectVersion, string? modifications, long attemptVersion, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var project = JsonNode.Parse(await response.Content.ReadAsByteArrayAsync(ct));
        // Set only after the project has been fetched and parsed. A failed request throws to the
        // caller and leaves the previous attempt in place.
        activeAttempt = attemptVersion;
        await Send(new JsonObject
        {
            ["type"] = "watermark",
            ["project"] = project,
            ["modifications"] = modifications is null ? null : JsonNode.Parse(modifications),
            ["attemptVersion"] = attemptVersion,
        });
    }

    public void ClearWatermark(long? attemptVersion)
    {
        if (attemptVersion is { } attempt && activeAttempt is { } active && active > attempt) return;
        activeAttempt = null;
        // Not awaited; the clear waits on the writer lock behind any pending message.
        _ = Send(new JsonObject { ["type"] = "watermark-clear" });
    }

    public void UpdateSafetyStatus(string? status) => publisherSafetyStatus = status;

    async Task Send(JsonObject message)
    {
        // Before the renderer starts, or when it failed to start, messages are dropped.
        if (renderer is not { } process) return;
        await writer.WaitAsync();
        try
        {
            // Write errors from a closed pipe or an exited process are swallowed, leaving the
            // reader loop to report how the renderer ended.
            await process.StandardInput.WriteLineAsync(message.ToJsonString(PlaybackSafetyProtocol.Json));
            await process.StandardInput.FlushAsync();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException) { }
        finally
        {
            writer.Release();
        }
    }

    void Fail(string kind, int? code)
    {
        // Failures after a stop are ignored, so LastFailure keeps the first cause.
        if (Volatile.Read(ref stopped) != 0) return;
        LastFailure = (kind, code);
        Stop(null);
    }

    /// <summary>
    /// The first stop wins: its status, when there is one, is raised and then PlaybackStopped.
    /// </summary>
    void Stop(string? status)
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        // Stop is often reached from the background loops, so these handlers can run off the UI
        // thread.
        if (status is not null) StatusChanged?.Invoke(this, status);
        PlaybackStopped?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        // Setting stopped first keeps any later Stop or Fail from raising events during shutdown.
        Interlocked.Exchange(ref stopped, 1);
        await Send(new JsonObject { ["type"] = "stop" });
        lifetime.Cancel();
        if (renderer is { } process)
        {
            try
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // The renderer gets three seconds to exit after the stop message before its whole
                // process tree is killed.
                await process.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
        session.Dispose();
        http.Dispose();
        // Disposal can run off the UI thread, so View is disposed through its own thread when
        // required.
        if (View.InvokeRequired) View.BeginInvoke(View.Dispose);
        else View.Dispose();
    }
}

/*
 * Hosts a Windows Forms window that turns a launch link into a PlayReady playback session and
 * tears that session down again. StartWatch queues Open on the UI thread. Open checks the link,
 * finds the publisher endpoint and posts a launch request. It then validates the returned license,
 * release and heartbeat endpoints, makes sure the renderer is current, and builds and drives a
 * WindowsUniversalPlayer. The fields engine, releaseUrl and releaseToken hold the session that
 * EndSession takes and clears, whether playback stops, opening fails or the window closes.
 * Failures reach the user through ShowRecovery, which then closes the window.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using MisaVex.ProtectedContent.Core;
using MisaVex.UniversalPlayer.Windows;
using MisaVex.WindowsDiagnostics;

namespace MisaVex.UniversalPlayer;

sealed class PlayerWindow : Form
{
    const string AppName = "MISAVEX player app";
    /// <summary>
    /// Compared against renderer failure codes in RendererFailureMessage, as are the other
    /// HRESULT-style constants below.
    /// </summary>
    const int HdcpUnavailable = -1071241965;
    // HDCP Type 1 is the stricter output path required by some licenses.
    const int HdcpTypeOneUnavailable = -1072860839;
    /// <summary>
    /// unchecked is needed because the hex literal exceeds int.MaxValue; the cast keeps the bit
    /// pattern as a negative int so it can equal an int failure code.
    /// </summary>
    const int HardwareOutputProtectionUnavailable = unchecked((int)0x8004CD22);
    const int ProtectedPlaybackUnauthorized = unchecked((int)0xC00D3701);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply is not a success status and
    /// EnsureSuccessStatusCode turns it into an HttpRequestException. The 12-second timeout covers
    /// every request here, including heartbeats and the release call.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Cancelled when the window starts closing; its token flows through Open into every awaited
    /// call of the session.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly Label status = new() { AutoSize = true, Text = "Select Watch on your movie website." };
    readonly Panel surface = new() { Dock = DockStyle.Fill };
    readonly WindowsAppDiagnosticSession? diagnostics;
    /// <summary>
    /// Pushes playback state to diagnostics every 500 ms; it is started only when a diagnostics
    /// session exists.
    /// </summary>
    readonly System.Windows.Forms.Timer progress = new() { Interval = 500 };
    /// <summary>
    /// Polls every 75 ms whether another playback owner asked this window to give way; it is
    /// started once ownership is taken in Open.
    /// </summary>
    readonly System.Windows.Forms.Timer replacement = new() { Interval = 75 };
    PlaybackOwner? playbackOwner;
    WindowsUniversalPlayer? engine;
    Uri? releaseUrl;
    string? releaseToken;
    /// <summary>
    /// Starts as MovieStudio and is replaced for php-sample and watch links; CustomerEndpoint
    /// requires later endpoints to share its scheme, host and port.
    /// </summary>
    Uri publisher = MovieStudio;
    static readonly Uri MovieStudio = new("https://developer.player-service.example/php-moviestudio-app-demo/api/misavex/native-redeem");
    static readonly Uri PhpSample = new("https://developer.player-service.example/php-sample/api/misavex/windows-launch");
    static readonly Uri PhpPilot = new("https://developer.player-service.example/php-sample/api/misavex/native-pilot/redeem");
    /// <summary>
    /// closing marks that asynchronous cleanup has begun; closed marks it finished so the final
    /// Close is allowed through.
    /// </summary>
    bool closed;
    bool closing;

    internal PlayerWindow(string? link, WindowsAppDiagnosticSession? diagnostics)
    {
        this.diagnostics = diagnostics;
        Text = $"{AppName} {PlayerUpdates.Channel.DisplayVersion}";
        using var icon = typeof(PlayerWindow).Assembly.GetManifestResourceStream("misavex-player.ico");
        if (icon is not null) Icon = new Icon(icon);
        ClientSize = new Size(780, 420);
        BackColor = Color.FromArgb(17, 25, 41);
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 11);
        var menu = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(24)
        };
        // Keeps the status label wrapping inside the menu column. For a 300-pixel client width,
        // 24+24 padding and a 3+3 margin the limit is 246; height 0 leaves height unlimited, and
        // Math.Max keeps the width at least 1.
        menu.ClientSizeChanged += (_, _) => status.MaximumSize = new Size(
            Math.Max(1, menu.ClientSize.Width - menu.Padding.Horizontal - status.Margin.Horizontal),
            0);
        var copyKey = new Button { Text = "Copy installation public key", AutoSize = true, FlatStyle = FlatStyle.Flat };
        copyKey.Click += (_, _) =>
        {
            try
            {
                // Any failure to read the key or set the clipboard is reported as the TPM message
                // below.
                Clipboard.SetText(WindowsInstallation.PublicKey());
                status.Text = "Public key copied. Pair this device with your movie website.";
            }
            catch (Exception)
            {
                status.Text = "The installation key requires a compatible TPM.";
            }
        };
        // With a launch link the window shows only the status line; the title, key button and
        // report button appear only when started without one.
        if (link is null)
            menu.Controls.Add(new Label { Text = Text, Font = new Font(Font.FontFamily, 20, FontStyle.Bold), AutoSize = true });
        menu.Controls.Add(status);
        if (link is null) menu.Controls.Add(copyKey);
        if (diagnostics is not null && link is null) menu.Controls.Add(diagnostics.CreateReportButton(this));
        if (diagnostics is not null)
            Shown += (_, _) => diagnostics.Update("ready");
        Controls.Add(surface);
        Controls.Add(menu);
        // The first close request is cancelled so the async cleanup can finish. A repeated request
        // while closing is also cancelled and ignored. After EndSession completes or throws,
        // closed is set and Close runs again, this time passing through.
        FormClosing += async (_, args) =>
        {
            if (closed) return;
            args.Cancel = true;
            if (closing) return;
            closing = true;
            // Progress is disposed and replacement stopped before cancelling, so no tick reports
            // state or calls Close while cleanup runs.
            progress.Dispose();
            replacement.Stop();
            lifetime.Cancel();
            try { await EndSession(); }
            finally
            {
                replacement.Dispose();
                // Ownership is released only after EndSession has disposed the engine and posted
                // the release.
                playbackOwner?.Dispose();
                closed = true;
                Close();
            }
        };
        progress.Tick += (_, _) => ReportPlayback();
        replacement.Tick += (_, _) =>
        {
            // Gives way to another owner by closing this window, unless cleanup is already under
            // way.
            if (!closing && playbackOwner?.ReplacementRequested == true) Close();
        };
    }

    internal void StartWatch(string? link)
    {
        // Reading Handle creates the window handle so BeginInvoke works even before the form is
        // shown.
        _ = Handle;
        BeginInvoke(async () =>
        {
            try { await Open(link!, lifetime.Token); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // HTTP failures carrying a status report the status number, e.g. 403; other errors
                // report their HResult.
                var code = error is HttpRequestException { StatusCode: { } statusCode } ? (int)statusCode : error.HResult;
                diagnostics?.Update("error", errorClass: "playback-open", errorCode: code);
                // Disposes any engine and posts the release before the dialog appears.
                await EndSession();
                // Arm order matters: the specific statuses come before the generic status arm.
                // Errors without a status, such as a network failure or a request timeout, share
                // the connectivity message.
                switch (error)
                {
                    case TimeoutException: ShowRecovery("The previous MISAVEX player app session is still closing. Close its window and open the title again.", retryLink: false); break;
                    case HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }: ShowRecovery("The website requires authorization. Sign in on the website and choose the video again.", retryLink: false); break;
                    case HttpRequestException { StatusCode: HttpStatusCode.Forbidden }: ShowRecovery("The website did not authorize this player to open the video."); break;
                    case HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone }: ShowRecovery("The playback request is no longer available."); break;
                    case HttpRequestException { StatusCode: { } status }: ShowRecovery($"The website could not start this playback session (HTTP {(int)status})."); break;
                    case HttpRequestException or OperationCanceledException: ShowRecovery("MISAVEX player app could not reach the playback service. Check your internet connection.", code); break;
                    default: ShowRecovery("MISAVEX player app could not open the playback session.", code); break;
                }
            }
        });
    }

    void ShowRecovery(string message, int? code = null, bool retryLink = true)
    {
        // No dialog once closing has started or the form is disposed.
        if (lifetime.IsCancellationRequested || IsDisposed) return;
        // Appends the code as eight hex digits of its unsigned bits, e.g. 403 becomes "
        // (0x00000193)".
        if (code is { } failure) message += $" (0x{unchecked((uint)failure):X8})";
        if (retryLink) message += "\n\nReturn to the website, choose the video, and select Open in MISAVEX player app.";
        if (diagnostics is not null) message += $"\n\nDiagnostic report ID: {diagnostics.RunId}";
        _ = MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    async Task Open(string link, CancellationToken ct)
    {
        // Accepts moviestudio/ or watch/ plus 64 lowercase hex characters, or php-sample/ plus 64
        // hex characters and a 54 to 342 character base64url segment; \A and \z anchor the whole
        // string.
        var match = Regex.Match(link, @"\Adrmxplayer://(?:(moviestudio|watch)/([0-9a-f]{64})|php-sample/([0-9a-f]{64})/([A-Za-z0-9_-]{54,342}))\z");
        if (!match.Success)
        {
            ShowRecovery("This version of MISAVEX player app does not recognize the link. Open the app from the Start menu to check for an update.", retryLink: false);
            return;
        }
        // Group 3 succeeds only in the php-sample form, so it tells the forms apart.
        var phpSample = match.Groups[3].Success;
        var code = match.Groups[phpSample ? 3 : 2].Value;
        status.Text = "Opening protected video…";
        diagnostics?.Update("opening");
        // php-sample uses PhpSample, watch looks the endpoint up, and moviestudio keeps the
        // MovieStudio default.
        if (phpSample) publisher = PhpSample;
        else if (match.Groups[1].Value == "watch")
        {
            using var destination = await http.PostAsJsonAsync("https://api6.player-service.example/api/v1/playback/native-player/destination", new { code }, ct);
            destination.EnsureSuccessStatusCode();
            var body = await destination.Content.ReadFromJsonAsync<JsonElement>(ct);
            publisher = new Uri(body.GetProperty("redeemUrl").GetString()!);
            // The looked-up endpoint must be https and carry no credentials, query or fragment.
            if (publisher.Scheme != "https" || publisher.UserInfo.Length != 0 || publisher.Fragment.Length != 0 || publisher.Query.Length != 0) throw new InvalidDataException("Invalid publisher endpoint.");
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, publisher)
        {
            Content = JsonContent.Create(new { platform = "playready", player = new { os = "windows", version = 1, supportedEffects = new[] { "random-static", "diagonal", "full-screen" } } })
        };
        // Every link form sends its 64-character code in this header.
        request.Headers.Add("X-MISAVEX-Launch-Code", code);
        if (phpSample)
        {
            // Turns base64url into standard base64 and pads to a multiple of four. A 54-character
            // segment pads to (57/4)*4 = 56, adding two '='.
            var encoded = match.Groups[4].Value.Replace('-', '+').Replace('_', '/');
            encoded = encoded.PadRight(((encoded.Length + 3) / 4) * 4, '=');
            var cookie = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(encoded));
            // The decoded text must itself be 40 to 256 base64 characters before it is used as a
            // cookie value.
            if (!Regex.IsMatch(cookie, @"\A[A-Za-z0-9+/=]{40,256}\z")) throw new InvalidDataException("Invalid launch route.");
            request.Headers.Add("Cookie", $"AWSALB={cookie}");
        }
        else
        {
            // moviestudio and watch links instead prove the launch by signing the code with the
            // installation key.
            request.Headers.Add("X-MISAVEX-Device-Label", "Windows PC");
            request.Headers.Add("X-MISAVEX-Launch-Proof", WindowsInstallation.SignLaunch(code));
        }
        using var response = await http.SendAsync(request, ct);
        // A 403 problem+json whose code is launch_unavailable gets its own message and returns
        // without throwing; any other 403 throws below and StartWatch shows the generic
        // authorization message.
        if (response.StatusCode == HttpStatusCode.Forbidden && response.Content.Headers.ContentType?.MediaType == "application/problem+json")
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (body.TryGetProperty("code", out var problem) && problem.GetString() == "launch_unavailable")
            {
                ShowRecovery("The website could not validate this playback request on this device.");
                return;
            }
        }
        response.EnsureSuccessStatusCode();
        using var payload = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
        var root = payload.RootElement;
        var drm = root.GetProperty("drm");
        var release = root.GetProperty("release");
        // Advertising must be absent, not an object, or not enabled true; otherwise opening fails.
        if (root.TryGetProperty("advertising", out var advertising) &&
            advertising.ValueKind == JsonValueKind.Object &&
            advertising.TryGetProperty("enabled", out var enabled) &&
            enabled.ValueKind == JsonValueKind.True)
        {
            throw new InvalidDataException("This title requires a presentation feature unavailable in the Windows player.");
        }
        var licenseUrl = new Uri(drm.GetProperty("licenseServerUrl").GetString()!);
        // Prefers drm.authorization.value when authorization is an object, otherwise
        // drmLicenseToken.
        var token = drm.TryGetProperty("authorization", out var authorization) && authorization.ValueKind == JsonValueKind.Object
            ? authorization.GetProperty("value").GetString()
            : drm.GetProperty("drmLicenseToken").GetString();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidDataException("Missing PlayReady authorization.");
        // The license server must be https, end in /v1/licenses/playready, declare system
        // playready, and carry no credentials, query or fragment.
        if (licenseUrl.Scheme != "https" ||
            !licenseUrl.AbsolutePath.EndsWith("/v1/licenses/playready", StringComparison.Ordinal) ||
            licenseUrl.UserInfo.Length != 0 ||
            licenseUrl.Query.Length != 0 ||
            licenseUrl.Fragment.Length != 0 ||
            drm.GetProperty("system").GetString() != "playready") throw new InvalidDataException("Invalid PlayReady service.");
        // For the php-sample and pilot flows, the release endpoint must share scheme, host and
        // port with the license server and be exactly /v1/playback-sessions/release. Other flows
        // only need to match the publisher's authority.
        if (phpSample || publisher == PhpPilot)
        {
            var releaseUri = new Uri(release.GetProperty("url").GetString()!);
            if (releaseUri.GetLeftPart(UriPartial.Authority) != licenseUrl.GetLeftPart(UriPartial.Authority) ||
                releaseUri.UserInfo.Length != 0 || releaseUri.PathAndQuery != "/v1/playback-sessions/release" || releaseUri.Fragment.Length != 0)
                throw new InvalidDataException("Invalid playback release endpoint.");
            releaseUrl = releaseUri;
        }
        else releaseUrl = CustomerEndpoint(release.GetProperty("url").GetString()!);
        // EndSession posts the release only when both this token and releaseUrl are set.
        releaseToken = release.GetProperty("authorization").GetProperty("value").GetString();
        playbackOwner = await PlaybackOwner.TakeAsync(ct);
        // Replacement polling starts only once this window owns playback.
        replacement.Start();
        // A missing or outdated renderer triggers an install attempt and a second version check.
        // The setup code is reported only if the renderer is still outdated.
        if (PlayerUpdates.InstalledRendererVersion() is not { } rendererVersion ||
            rendererVersion < PlayerUpdates.CurrentRenderer)
        {
            var setupCode = await PlayerUpdates.TryInstallVersionedRendererAsync(ct, openingTitle: true);
            if (PlayerUpdates.InstalledRendererVersion() is not { } repairedVersion ||
                repairedVersion < PlayerUpdates.CurrentRenderer)
            {
                diagnostics?.Update("error", errorClass: "renderer-setup", errorCode: setupCode);
                var setupDetails = PlayerUpdates.RendererSetupDetails();
                // Setup failure codes select the advice; unknown codes get the general setup
                // advice.
                var setupAdvice = setupCode switch
                {
                    unchecked((int)0x80073D01) => "Windows blocked installation by policy. Ask your administrator to allow the signed PlayReady renderer.",
                    unchecked((int)0x80073D02) => "Windows found the PlayReady renderer in use. Close all MISAVEX player app windows and run the latest signed setup again.",
                    unchecked((int)0x800B0109) or unchecked((int)0x800B010A) =>
                        "Windows could not validate the publisher's certificate chain. Check Windows Update or ask your administrator to verify the required certificates, then run the latest signed MISAVEX player app setup.",
                    _ => "Run the latest signed MISAVEX player app setup in the Windows account that will play the video. Share the Windows error code with support if it still fails."
                };
                // Releases the session before the dialog, since releaseUrl is already set.
                await EndSession();
                ShowRecovery(
                    $"Windows could not register the PlayReady renderer. {setupAdvice}{(string.IsNullOrEmpty(setupDetails) ? "" : $"\n\nLast setup result: {setupDetails}")}",
                    setupCode,
                    retryLink: false);
                return;
            }
        }
        // Checks for closing after the possibly long renderer installation.
        ct.ThrowIfCancellationRequested();
        // Prefers the key file in the installation directory, falls back to the application base
        // directory, and passes an empty string if neither file exists.
        var publicKeyPath = Path.Combine(PlayerUpdates.Channel.InstallationDirectory, "safety-signing-public.pem");
        if (!File.Exists(publicKeyPath)) publicKeyPath = Path.Combine(AppContext.BaseDirectory, "safety-signing-public.pem");
        var policy = root.GetProperty("policy");
        var manifestUrl = new Uri(root.GetProperty("manifestUrl").GetString()!);
        var configuration = new WindowsPlaybackConfiguration(
            manifestUrl,
            new Uri(licenseUrl.AbsoluteUri[..^("/v1/licenses/playready".Length - 1)]),
            token,
            File.Exists(publicKeyPath) ? await File.ReadAllTextAsync(publicKeyPath, ct) : "")
        {
            // An unconfigured safety policy is accepted unless the publisher is the pilot
            // endpoint.
            AllowUnconfiguredSafetyPolicy = publisher != PhpPilot,
            StartMuted = false,
            PlayerVersion = PlayerUpdates.Channel.DisplayVersion,
            Watermark = root.TryGetProperty("watermark", out var watermark) && watermark.ValueKind != JsonValueKind.Null
                ? watermark.GetRawText()
                : null,
            MaximumHeight = policy.GetProperty("maximumHeight").GetInt32(),
            MaximumSoftwareHeight = policy.TryGetProperty("maximumSoftwareHeight", out var maximumSoftwareHeight)
                ? maximumSoftwareHeight.GetInt32()
                : null
        };
        engine = new WindowsUniversalPlayer(configuration);
        // active pins this engine, so the handlers can tell whether it is still current after
        // EndSession clears engine or a newer engine replaces it.
        var active = engine;
        string lastStatus = "";
        // Keeps the latest status text; the stop handler uses it to tell a normal end from an
        // authorization problem.
        active.StatusChanged += (_, message) => lastStatus = message;
        active.PlaybackStopped += (_, _) =>
        {
            // Ignores stops on a disposed window or from a stale engine. The check repeats on the
            // UI thread because engine may change before the queued call runs.
            if (IsDisposed || Disposing || engine != active) return;
            BeginInvoke(async () =>
            {
                if (engine != active) return;
                // Must run before EndSession, because ReportPlayback reads engine, which
                // EndSession clears.
                ReportPlayback(stopped: true);
                var failure = active.LastFailure;
                if (failure is { Kind: "renderer-crash", Code: { } crashCode })
                    diagnostics?.RecordRendererCrash(crashCode);
                // Safety state is read before EndSession disposes the engine.
                var safetyBlocked = active.SafetyDecision == "blocked";
                var safetyUnauthorized = safetyBlocked || active.SafetyStatus == "Blocked or revoked";
                await EndSession();
                // A normal end or a closed renderer closes the window without a dialog.
                if (lastStatus is "Playback ended" or "PlayReady renderer closed") Close();
                else
                {
                    // A renderer-error whose code RendererFailureMessage recognises gets that
                    // message and no retry link.
                    if (failure is { Kind: "renderer-error", Code: { } rendererCode } &&
                        RendererFailureMessage(rendererCode, active.LicenseResponseReceived) is { } rendererMessage)
                    {
                        ShowRecovery(rendererMessage, rendererCode, false);
                        return;
                    }
                    // Guards on safety and lastStatus are checked before the failure kinds. For
                    // example, a renderer-crash after "Playback authorization expired" still shows
                    // the expiry message.
                    var message = failure?.Kind switch
                    {
                        _ when safetyBlocked => SafePolicyMessage(active.SafetyReason),
                        _ when safetyUnauthorized => "The Safe Environment policy did not authorize this device. Contact the website for access.",
                        _ when lastStatus == "Playback authorization expired" => "Playback authorization expired. Check your internet connection.",
                        _ when lastStatus == "Playback authorization revoked" => "The playback service ended this session.",
                        _ when lastStatus == "Playback authorization is invalid" => "MISAVEX player app could not verify playback authorization.",
                        "renderer-setup" or "renderer-unavailable" => "The Windows PlayReady renderer could not start.",
                        "renderer-crash" => "The Windows PlayReady renderer stopped unexpectedly. Try opening the video again.",
                        "playready-license" => "MISAVEX player app could not acquire the PlayReady license.",
                        "renderer-error" => "The Windows PlayReady renderer could not play this video.",
                        _ => "The playback session stopped."
                    };
                    var errorCode = failure?.Code;
                    // Retrying from the website is not suggested when safety denied the device or
                    // the renderer could not start.
                    var retryLink = !safetyUnauthorized &&
                        failure?.Kind is not ("renderer-setup" or "renderer-unavailable");
                    ShowRecovery(message, errorCode, retryLink);
                }
            });
        };
        surface.Controls.Add(engine.View);
        // Forces the video view's handle to exist before the engine opens.
        _ = engine.View.Handle;
        status.Text = root.GetProperty("contentId").GetString();
        if (diagnostics is not null) progress.Start();
        // The heartbeat loop starts only after OpenAsync completes and only when the response
        // includes heartbeat.
        await engine.OpenAsync(ct);
        if (root.TryGetProperty("heartbeat", out var heartbeat))
        {
            var heartbeatUrl = CustomerEndpoint(heartbeat.GetProperty("url").GetString()!);
            var heartbeatToken = heartbeat.GetProperty("authorization").GetProperty("value").GetString()!;
            // The interval is clamped to 1 to 30 seconds, e.g. 90 becomes 30. It limits each
            // heartbeat request; the pause between requests comes from validForSeconds.
            var heartbeatInterval = TimeSpan.FromSeconds(Math.Clamp(heartbeat.GetProperty("intervalSeconds").GetInt32(), 1, 30));
            // Open does not return while heartbeats run, so a heartbeat failure ends up in
            // StartWatch's error handling.
            await WatchPublisherSession(active, heartbeatUrl, heartbeatToken, heartbeatInterval, ct);
        }
    }

    void ReportPlayback(bool stopped = false)
    {
        if (diagnostics is null || engine is not { } active) return;
        var fault = active.LastFailure;
        // Priority is failure, then stopped, then opening while no video size is known, then
        // playing or paused.
        var state = fault is not null ? "error" :
            stopped ? "stopped" :
            active.VideoSize.IsEmpty ? "opening" :
            active.IsPlaying ? "playing" : "paused";
        diagnostics.Update(state,
            active.Observations?.VirtualMachineFamily,
            active.SafetyDecision,
            fault?.Kind,
            fault?.Code);
    }

    /// <summary>
    /// Throws unless the URL shares scheme, host and port with the current publisher.
    /// </summary>
    Uri CustomerEndpoint(string value)
    {
        var uri = new Uri(value);
        if (uri.GetLeftPart(UriPartial.Authority) != publisher.GetLeftPart(UriPartial.Authority))
            throw new InvalidDataException();
        return uri;
    }

    async Task WatchPublisherSession(WindowsUniversalPlayer active, Uri url, string token, TimeSpan interval, CancellationToken ct)
    {
        // Overwritten by the first response before it is ever used as a delay.
        TimeSpan remaining = TimeSpan.FromMinutes(5);
        long? attemptVersion = null;
        // Runs until EndSession or a newer engine replaces active. Each pass posts a heartbeat,
        // applies its action and waits the granted validity.
        while (engine == active)
        {
            using var heartbeat = new HttpRequestMessage(HttpMethod.Post, url);
            heartbeat.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Each heartbeat is cut off after interval, and also when the window closes.
            using var pulse = CancellationTokenSource.CreateLinkedTokenSource(ct);
            pulse.CancelAfter(interval);
            using var response = await http.SendAsync(heartbeat, HttpCompletionOption.ResponseContentRead, pulse.Token);
            response.EnsureSuccessStatusCode();
            using var body = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
            var root = body.RootElement;
            // Clamped to 0 to 300 seconds and used as the wait before the next heartbeat, e.g. 600
            // waits five minutes and 0 sends the next one immediately.
            remaining = TimeSpan.FromSeconds(Math.Clamp(root.GetProperty("validForSeconds").GetInt32(), 0, 300));
            // Reset on each pass so a missing attemptVersion is never carried over from an earlier
            // response.
            attemptVersion = null;
            if (root.TryGetProperty("attemptVersion", out var version)) attemptVersion = version.GetInt64();
            var action = root.GetProperty("action").GetString();
            // expire is ignored without an attemptVersion. activate reads attemptVersion.Value, so
            // it throws when the field is absent, which ends the loop and Open.
            if (action == "expire" && attemptVersion is { } expired) active.Expire(expired);
            else if (action == "revoke") active.Revoke();
            else if (action == "activate")
            {
                var content = root.GetProperty("content");
                var modifications = root.GetProperty("modifications");
                await active.ActivateWatermarkAsync(
                    content.GetProperty("url").GetString()!,
                    content.GetProperty("authorization").GetProperty("value").GetString()!,
                    content.GetProperty("projectVersion").GetInt32(),
                    modifications.ValueKind == JsonValueKind.Null ? null : modifications.GetRawText(),
                    attemptVersion.Value,
                    ct);
            }
            else if (action == "deactivate") active.ClearWatermark(attemptVersion);
            // Passes null when the response has no safetyStatus.
            active.UpdateSafetyStatus(root.TryGetProperty("safetyStatus", out var safety) ? safety.GetString() : null);
            await Task.Delay(remaining, ct);
        }
    }

    async Task EndSession()
    {
        // Fields are taken and cleared before the first await, so overlapping calls from closing
        // and the stop handler dispose the engine and post the release at most once.
        var active = engine;
        engine = null;
        var url = releaseUrl;
        releaseUrl = null;
        var token = releaseToken;
        releaseToken = null;
        if (active is not null) await active.DisposeAsync();
        if (url is null || token is null) return;
        using var release = new HttpRequestMessage(HttpMethod.Post, url);
        release.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            // The response is ignored and network failures or timeouts are swallowed. No token is
            // passed, so the release still goes out after lifetime is cancelled.
            using var response = await http.SendAsync(release);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns a message for known renderer codes, or null so the caller falls back to the
    /// failure-kind message. licenseResponseReceived selects the wording of the unauthorized
    /// message.
    /// </summary>
    internal static string? RendererFailureMessage(int code, bool licenseResponseReceived) => code switch
    {
        ProtectedPlaybackUnauthorized when licenseResponseReceived => "The license service responded. Windows could not authorize protected playback for this video. Reopen the video from the website. If the error returns, send the title and error code to support.",
        ProtectedPlaybackUnauthorized => "Windows could not authorize protected playback for this video. Reopen the video from the website. If the error returns, send the title and error code to support.",
        HdcpTypeOneUnavailable => "This video requires HDCP Type 1. Use a directly connected display and an adapter or cable that support HDCP Type 1.",
        HdcpUnavailable or HardwareOutputProtectionUnavailable or WindowsPlaybackFailure.OutputProtectionNotSupported => "Windows could not enable the output protection required for this video. Use a directly connected compatible display and driver.",
        _ => null
    };

    /// <summary>
    /// Maps a safety-block reason to advice; unknown or null reasons get the general message.
    /// </summary>
    static string SafePolicyMessage(string? reason) => reason switch
    {
        "remote-desktop" => "The Safe Environment policy blocks Remote Desktop. Open the video directly on the Windows PC.",
        "multiple-displays" => "The Safe Environment policy allows one active display. Disconnect extra displays and open the video again.",
        "mirrored-display" => "The Safe Environment policy blocks mirrored displays. Turn off display duplication and open the video again.",
        "wireless-display" => "The Safe Environment policy blocks wireless displays. Disconnect the wireless display and open the video again.",
        "secondary-hdmi-output" or "hdmi-output" => "The Safe Environment policy blocks this HDMI display configuration. Open the video on a supported display.",
        "virtual-display" or "indirect-virtual-display" => "The Safe Environment policy blocks virtual displays. Use a directly connected display.",
        "blocked-app" or "blocked-app-signer" or "blocked-app-sha256" => "The Safe Environment policy detected a restricted application. Close screen capture, streaming, or remote-access apps and open the video again.",
        _ => "The Safe Environment policy blocked playback. Contact the website for details."
    };
}

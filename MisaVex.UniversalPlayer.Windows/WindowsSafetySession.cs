/*
 * Gates protected playback on permits from a remote safety service. A fresh RSA key identifies
 * this session to the service: the policy arrives encrypted to that key, and evidence and license
 * proofs are signed with it. RefreshAsync observes local signals (debuggers, remote sessions,
 * app-rule matches), seals them to the policy's evidence key, posts them for evaluation, verifies
 * the signed permit it gets back and sets a monotonic deadline. AcquireAsync forwards a PlayReady
 * challenge only while that deadline is live and the local classification is not "blocked". The
 * semaphore serialises refresh and permit reads, while the policy and presentation flags use
 * Volatile so polling callers can read them without the lock.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.UniversalPlayer.Windows;

public sealed record WindowsPlaybackConfiguration(
    Uri Manifest,
    Uri Gateway,
    string DrmLicenseToken,
    string SafetySigningPublicKey,
    string? WebViewDataFolder = null)
{
    public bool CaptureDiagnostics { get; init; }
    /// <summary>
    /// When set, a 404 from the policy endpoint before any policy has loaded grants a 45-second
    /// device-bound window instead of throwing.
    /// </summary>
    public bool AllowUnconfiguredSafetyPolicy { get; init; }
    public bool StartMuted { get; init; } = true;
    public string? PlayerVersion { get; init; }
    public string? Watermark { get; init; }
    public int? MaximumHeight { get; init; }
    public int? MaximumSoftwareHeight { get; init; }
}

internal sealed class WindowsSafetySession : IDisposable
{
    private WindowsPlaybackConfiguration configuration;
    /// <summary>
    /// The key is created per session, so each new session presents a new device identity and must
    /// load its policy again.
    /// </summary>
    private readonly RSA device = RSA.Create(2048);
    private readonly HttpClient http;
    /// <summary>
    /// Single-entry lock: refresh and the permit snapshot in AcquireAsync never run together.
    /// </summary>
    private readonly SemaphoreSlim sync = new(1);
    private PlaybackSafetyPolicy? policy;
    private string? ticket;
    private string? permit;
    private bool unconfigured;
    /// <summary>
    /// Both are Stopwatch timestamps rather than wall-clock times, so changing the system clock
    /// does not move expiry or the refresh point.
    /// </summary>
    private long deadline;
    private long remoteRefresh;
    private string? lastReported;
    private string? playbackReceipt;
    /// <summary>
    /// 0/1 flags. Presented sets presented from any thread, and reportedPresentation is the value
    /// sent in the last accepted evaluation.
    /// </summary>
    private int presented;
    private int reportedPresentation;

    public WindowsSafetySession(WindowsPlaybackConfiguration configuration)
    {
        this.configuration = configuration;
        // Redirects are not followed, so a 3xx reaches EnsureSuccessStatusCode and throws instead
        // of resending the bearer token elsewhere.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        Outcome = "Checking";
    }

    internal WindowsPlaybackSignals? LastSignals { get; private set; }

    internal string? Reason { get; private set; }

    internal string? LastDecision { get; private set; }

    internal string Outcome { get; private set; }

    /// <summary>
    /// Needs either the unconfigured fallback or a permit, and a deadline still ahead on the
    /// monotonic clock; a revoked session keeps its deadline but fails the first clause.
    /// </summary>
    internal bool Authorized => (unconfigured || permit is not null)
        && Stopwatch.GetTimestamp() < deadline;

    /// <summary>
    /// GetElapsedTime(now, deadline) measures the span from now until the deadline.
    /// </summary>
    internal long RemainingMilliseconds => Authorized
        ? (long)Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), deadline).TotalMilliseconds
        : 0;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is due at remoteRefresh, or earlier in a
    /// configured session once media has been presented but not yet reported.
    /// </summary>
    internal bool RefreshDue => Stopwatch.GetTimestamp() >= remoteRefresh
        || !unconfigured && Volatile.Read(ref presented) == 1
        && Volatile.Read(ref reportedPresentation) == 0;

    /// <summary>
    /// Records positive media-presentation evidence without holding the safety lock.
    /// </summary>
    internal void Presented()
        => Volatile.Write(ref presented, 1);

    /// <summary>
    /// Polls every 2 seconds when any blocked app or executable rule exists and the blocked-app
    /// action is not "off"; otherwise 30. Example: no blocked apps but executable rules gives 0 + 1
    /// &gt; 0, so 2 seconds unless the action is "off".
    /// </summary>
    internal int LocalCheckSeconds
    {
        get
        {
            var rules = Volatile.Read(ref policy)?.Rules;
            return rules is not null
                && rules.BlockedApps.Length + (rules.HasExecutableRules ? 1 : 0) > 0
                && rules.Action("blocked-app", true, "observe") != "off"
                    ? 2 : 30;
        }
    }

    /// <summary>
    /// Lock-free local classification with no network call; null until a policy has loaded. It also
    /// overwrites LastDecision, LastSignals and Reason.
    /// </summary>
    internal string? CheckLocalOutcome()
    {
        var active = Volatile.Read(ref policy);
        return active is null ? null : LastDecision = PlaybackSafetyProtocol
            .Classify(Observe(active, report: false), active.Mode, active.Rules);
    }

    internal async Task<bool> RefreshAsync(CancellationToken ct)
    {
        await sync.WaitAsync(ct);
        try
        {
            // Reloads within 20 seconds of policy expiry. LoadPolicy returns false only on the
            // unconfigured fallback, which already set the deadline, so that path reports success
            // without evaluating.
            if ((policy is null || policy.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(20))
                && !await LoadPolicy(ct))
                return true;
            // Allows one policy reload on 409. A second 409 skips this branch and throws at
            // EnsureSuccessStatusCode.
            var refreshed = false;
            while (true)
            {
                var active = policy!;
                var evidence = Observe(active, report: false);
                var outcome = PlaybackSafetyProtocol.Classify(
                    evidence, active.Mode, active.Rules);
                LastDecision = outcome;
                // Example: outcome plus reason with no Windows signals gives "outcome/reason//",
                // because both null indices concatenate as empty.
                var reportKey = outcome;
                if (active.Rules is not null)
                {
                    var reason = WindowsPlaybackDecision.Evaluate(
                        evidence, active.Rules, active.Mode).Reason;
                    reportKey = outcome + "/" + reason + "/"
                        + evidence.Windows?.MatchedAppIndex + "/"
                        + evidence.Windows?.MatchedExecutableIndex;
                }
                var presentation = Volatile.Read(ref presented);
                // A full report is requested only when the key or the presentation flag differs
                // from the last accepted evaluation.
                evidence = evidence with
                {
                    Report = lastReported != reportKey
                        || presentation != reportedPresentation,
                    Observation = WindowsPlaybackProbe.Report(presentation == 1)
                };
                // The evidence is encrypted to the policy's evidence key, and the proof signs the
                // sealed envelope bytes with the device key under the current ticket.
                using var recipient = RSA.Create();
                recipient.ImportSubjectPublicKeyInfo(
                    Convert.FromBase64String(active.EvidenceKey), out _);
                var sealedEvidence = PlaybackSafetyProtocol.Seal(
                    evidence, "evidence", recipient);
                var proof = PlaybackSafetyProtocol.SignProof(
                    device, "evidence", ticket!,
                    PlaybackSafetyProtocol.EnvelopeBytes(sealedEvidence));
                using var response = await Post("evaluate", 
                    new PlaybackSafetyEvaluation(ticket!, sealedEvidence, proof), ct);
                // A conflict reloads the policy, which gives a new ticket, challenge and evidence
                // key, then rebuilds and resends the evidence once.
                if (response.StatusCode == HttpStatusCode.Conflict && !refreshed)
                {
                    await LoadPolicy(ct);
                    refreshed = true;
                    continue;
                }
                // A local "blocked" verdict revokes even when the server accepted. Clearing both
                // permit and unconfigured makes Authorized false at once.
                if (response.StatusCode == HttpStatusCode.Forbidden
                    || outcome == "blocked")
                {
                    unconfigured = false;
                    permit = null;
                    Outcome = "Blocked or revoked";
                    return false;
                }
                response.EnsureSuccessStatusCode();
                var authorization = await response.Content.ReadFromJsonAsync<PlaybackSafetyAuthorization>(
                    PlaybackSafetyProtocol.Json, ct)
                    ?? throw new InvalidDataException("Missing playback authorization.");
                using var signer = ReadSigner();
                // The permit must carry this policy's scope, device, application, version,
                // revision and mode and the locally computed outcome, with a lifetime in (0, 125]
                // seconds; anything else throws.
                var verdict = PlaybackSafetyProtocol.Verify<PlaybackSafetyVerdict>(
                    authorization.Permit, "permit", signer);
                var validFor = verdict.ExpiresAt - DateTimeOffset.UtcNow;
                if (verdict.Scope != active.Scope || verdict.DeviceKey != active.DeviceKey
                    || verdict.Application != active.Application
                    || verdict.Version != active.Version
                    || verdict.CatalogRevision != active.CatalogRevision
                    || verdict.Mode != active.Mode
                    || verdict.Outcome != outcome
                    || validFor <= TimeSpan.Zero
                    || validFor > TimeSpan.FromSeconds(125))
                    throw new CryptographicException(
                        "Playback authorization did not match the policy.");
                // Caps the lifetime at 120 seconds and schedules refresh 20 seconds before expiry.
                // Example: 125 seconds left becomes 120, so RefreshDue turns true after 100.
                validFor = TimeSpan.FromSeconds(Math.Min(validFor.TotalSeconds, 120));
                permit = authorization.Permit;
                unconfigured = false;
                deadline = Stopwatch.GetTimestamp()
                    + (long)(validFor.TotalSeconds * Stopwatch.Frequency);
                remoteRefresh = deadline - Stopwatch.Frequency * 20;
                lastReported = reportKey;
                // Recorded only after acceptance, so a failed attempt reports the same state again
                // next time.
                Volatile.Write(ref reportedPresentation, presentation);
                Outcome = active.Mode + ": " + outcome;
                return true;
            }
        }
        finally
        {
            sync.Release();
        }
    }

    /// <summary>
    /// Sends the device public key and local rules version; returns true after installing a
    /// verified policy, false only for the fallback, and throws otherwise.
    /// </summary>
    private async Task<bool> LoadPolicy(CancellationToken ct)
    {
        var publicKey = Convert.ToBase64String(device.ExportSubjectPublicKeyInfo());
        using var response = await Post("policy",
            new PlaybackSafetyBootstrap(publicKey, WindowsPlaybackRules.CurrentRulesVersion, true), ct);
        if (configuration.AllowUnconfiguredSafetyPolicy && policy is null
            && response.StatusCode == HttpStatusCode.NotFound)
        {
            unconfigured = true;
            // Fallback window: 45 seconds, with a refresh due after 30.
            deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 45;
            remoteRefresh = deadline - Stopwatch.Frequency * 15;
            Outcome = "Device-bound playback";
            return false;
        }
        response.EnsureSuccessStatusCode();
        var package = await response.Content.ReadFromJsonAsync<PlaybackSafetyPackage>(
            PlaybackSafetyProtocol.Json, ct)
            ?? throw new InvalidDataException("Missing playback policy.");
        using var signer = ReadSigner();
        // The ticket is signed with the configured key and the policy is decrypted with the device
        // private key. Both must agree on digest, scope and this device's key, and the policy must
        // be unexpired and in observe or enforce mode.
        var verifiedTicket = PlaybackSafetyProtocol.Verify<PlaybackSafetyTicket>(
            package.Ticket, "ticket", signer);
        var verifiedPolicy = PlaybackSafetyProtocol.Open<PlaybackSafetyPolicy>(
            package.Policy, "policy", device);
        if (verifiedTicket.PolicyDigest != PlaybackSafetyProtocol
            .Digest(verifiedPolicy) || verifiedTicket.Scope != verifiedPolicy.Scope
            || verifiedTicket.DeviceKey != publicKey
            || verifiedPolicy.DeviceKey != publicKey
            || verifiedPolicy.ExpiresAt <= DateTimeOffset.UtcNow
            || verifiedPolicy.Mode is not ("observe" or "enforce"))
            throw new CryptographicException(
                "Playback policy did not match its signature.");
        // A new version or catalog revision (or a first load) clears the last report key, forcing
        // a full report on the next evaluation.
        if (policy?.Version != verifiedPolicy.Version
            || policy.CatalogRevision != verifiedPolicy.CatalogRevision)
            lastReported = null;
        ticket = package.Ticket;
        // Published with Volatile so lock-free readers see the new policy only after ticket is
        // set.
        Volatile.Write(ref policy, verifiedPolicy);
        return true;
    }

    /// <summary>
    /// The lock covers only the authorization check and the permit/proof snapshot, so the network
    /// call cannot stall a refresh.
    /// </summary>
    internal async Task<byte[]> AcquireAsync(byte[] challenge, string? soapAction,
        CancellationToken ct)
    {
        await sync.WaitAsync(ct);
        string? authorization;
        string? proof;
        try
        {
            if (!Authorized || CheckLocalOutcome() == "blocked")
                throw new UnauthorizedAccessException(
                    "Safe Environment blocked the license request.");
            authorization = permit;
            // In the unconfigured fallback there may be no permit; then both safety headers are
            // omitted.
            proof = authorization is null ? null : PlaybackSafetyProtocol
                .SignProof(device, "playready", authorization, challenge);
        }
        finally
        {
            sync.Release();
        }
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(configuration.Gateway, "v1/licenses/playready"))
        { Content = new ByteArrayContent(challenge) };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", configuration.DrmLicenseToken);
        // Tags the license request with this installation's report id.
        request.Headers.TryAddWithoutValidation(WindowsPlaybackFailure.ReceiptHeader,
            WindowsInstallation.ReportId.ToString("N"));
        if (authorization is not null)
            request.Headers.TryAddWithoutValidation(
                "X-MISAVEX-Safety-Permit", authorization);
        if (proof is not null)
            request.Headers.TryAddWithoutValidation(
                "X-MISAVEX-Safety-Proof", proof);
        var nativeProof = WindowsInstallation.LicenseProof(
            configuration.DrmLicenseToken, challenge);
        if (nativeProof is not null)
            request.Headers.TryAddWithoutValidation(
                "X-MISAVEX-Native-Proof", nativeProof);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
        // A SOAPAction is forwarded only when it is 1 to 256 characters long.
        if (soapAction is { Length: > 0 and <= 256 })
            request.Headers.TryAddWithoutValidation("SOAPAction", soapAction);
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        // Keeps the first returned receipt of 1 to 120 characters for a later output-protection
        // report.
        if (response.Headers.TryGetValues(WindowsPlaybackFailure.ReceiptHeader, out var receipts)
            && receipts.FirstOrDefault() is { Length: > 0 and <= 120 } receipt)
            Volatile.Write(ref playbackReceipt, receipt);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    internal async Task ReportOutputProtectionAsync()
    {
        // Exchange consumes the receipt, so each receipt is reported at most once even when called
        // concurrently.
        var receipt = Interlocked.Exchange(ref playbackReceipt, null);
        if (receipt is null) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Best effort: a 3-second timeout, and network, cancellation and Win32 failures are
            // swallowed; the response is disposed unread.
            using var response = await Post("output-protection",
                new WindowsPlaybackFailure(receipt, WindowsPlaybackFailure.OutputProtectionNotSupported,
                    WindowsPlaybackProbe.Report(false)),
                timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Shared JSON POST to the safe-environment endpoints. The caller owns and disposes the
    /// response, and the status code is not checked here.
    /// </summary>
    private async Task<HttpResponseMessage> Post<T>(string endpoint, T value, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(configuration.Gateway,
                "api/v1/safe-environment/playready/" + endpoint))
        { Content = JsonContent.Create(value, options: PlaybackSafetyProtocol.Json) };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", configuration.DrmLicenseToken);
        return await http.SendAsync(request, ct);
    }

    /// <summary>
    /// Probe signals are read only when the policy has rules. The debugger check combines managed
    /// and native detection, and LastSignals and Reason are updated even on the lock-free path.
    /// </summary>
    private PlaybackSafetyEvidence Observe(PlaybackSafetyPolicy value, bool report)
    {
        LastSignals = value.Rules is null ? null : WindowsPlaybackProbe.Read(value.Rules);
        var evidence = new PlaybackSafetyEvidence(
            value.Version, value.Challenge, DateTimeOffset.UtcNow,
            WindowsPlaybackProbe.RemoteSession(),
            Debugger.IsAttached || IsDebuggerPresent() ? "risky" : "safe",
            report, LastSignals, null);
        Reason = value.Rules is null ? null : WindowsPlaybackDecision.Evaluate(
            evidence, value.Rules, value.Mode).Reason;
        return evidence;
    }

    [DllImport("kernel32.dll", EntryPoint = "IsDebuggerPresent")]
    private static extern bool IsDebuggerPresent();

    /// <summary>
    /// Parses the configured PEM public key on each call. The caller disposes the result, and a
    /// parse failure disposes it before rethrowing.
    /// </summary>
    private ECDsa ReadSigner()
    {
        var signer = ECDsa.Create();
        try
        {
            signer.ImportFromPem(configuration.SafetySigningPublicKey);
            return signer;
        }
        catch
        {
            signer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Call only after refreshes and license requests have finished, since they use the client, key
    /// and semaphore.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
        device.Dispose();
        sync.Dispose();
    }
}

/*
 * Finds, downloads, verifies and launches newer builds of a Windows app that are staged in a cache
 * folder under the installation root. StageAsync reads a small signed feed manifest and checks it
 * with VerifyManifest. It then builds the release in a temporary folder from a delta or full
 * archive, verifies its file inventory and assembly version, and runs a startup probe. It moves
 * the folder to a version-and-hash name and only then rewrites active.json to point at it.
 * FindStagedRelease follows active.json back to a verified folder, and BuildLaunch starts that
 * folder's executable with the root passed in an environment variable. TryUpdateAtStartup and
 * StartPlayerForLink decide whether to hand off to a staged release, show a progress dialog or
 * start a hidden staging process, while update.lock serializes staging and Recoverable exceptions
 * end an attempt without failing the app.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MisaVex.Packager.Shared;

namespace MisaVex.WindowsUpdates;

internal sealed partial class WindowsAppUpdates(
    string feed,
    string product,
    string executable,
    string cacheName,
    string marker,
    string rootVariable,
    Version current,
    string[] required,
    Func<string, bool>? installationCompatible = null
)
{
    /// <summary>
    /// Upper bound for a player update, used by the background stager and, through UpdateTimeout,
    /// by the startup path and its dialog.
    /// </summary>
    private static readonly TimeSpan PlayerUpdateTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Longest a single download read may wait; SaveDownload restarts this timer before every read.
    /// </summary>
    private static readonly TimeSpan DownloadIdleTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// The managed assembly beside the executable, e.g. "App.exe" gives "App.dll"; VerifyDirectory
    /// reads its assembly version to match the signed release version.
    /// </summary>
    private readonly string assemblyFile = Path.ChangeExtension(executable, ".dll");

    /// <summary>
    /// Only the player gets the long budget; other products give up preparing an update after two
    /// minutes.
    /// </summary>
    private TimeSpan UpdateTimeout =>
        product == "misavex-windows-player" ? PlayerUpdateTimeout : TimeSpan.FromMinutes(2);

    /// <summary>
    /// Pads minor and build to two digits so the result has the shape ReleaseVersion accepts, e.g.
    /// Version 1234.5.6.7 gives "1234.05.06.7"; TryPrepareDeltaAsync compares a delta's FromVersion
    /// against this exact string.
    /// </summary>
    internal string DisplayVersion =>
        FormattableString.Invariant(
            $"{current.Major}.{current.Minor:00}.{current.Build:00}.{current.Revision}"
        );

    internal string InstallationDirectory
    {
        get
        {
            var application = AppContext.BaseDirectory;
            var root = Environment.GetEnvironmentVariable(rootVariable);
            // Uses the root from the environment variable only when this process runs from a
            // folder directly inside that root's cache, as a release started by BuildLaunch does,
            // and the root still passes UpdatesEnabled; otherwise the app folder is the root.
            // BaseDirectory ends in a separator, so it is trimmed before its parent is taken.
            return
                root is not null
                && Path.IsPathFullyQualified(root)
                && UpdatesEnabled(root)
                && string.Equals(
                    Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(application)),
                    Cache(root),
                    StringComparison.OrdinalIgnoreCase
                )
                    ? root
                    : application;
        }
    }

    /// <summary>
    /// Waits at most 15 seconds to find and verify a staged release and starts it with the same
    /// arguments, returning true only when that child started. Otherwise it starts the background
    /// stager so a later launch can find a release, and returns false so the caller carries on in
    /// this process.
    /// </summary>
    internal bool StartPlayerForLink(string[] args)
    {
        var root = InstallationDirectory;
        if (!UpdatesEnabled(root))
            return false;
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var staged = FindStagedRelease(Cache(root), cancellation.Token).GetAwaiter().GetResult();
            if (staged is not null && Launch(BuildLaunch(root, staged, args)))
                return true;
        }
        catch (Exception error) when (Recoverable(error)) { }
        StartPlayerStagingProcess(root);
        return false;
    }

    /// <summary>
    /// Starts a hidden copy of the current executable with --stage-player-update; setting the root
    /// variable makes InstallationDirectory in that copy resolve to the same root even when this
    /// process is itself a staged release. A failed start is ignored.
    /// </summary>
    private void StartPlayerStagingProcess(string root) =>
        Launch(
            new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                Environment = { [rootVariable] = root },
                ArgumentList = { "--stage-player-update" },
            }
        );

    /// <summary>
    /// Returns an exit code: 0 once StageAsync finishes, including when nothing newer exists, and 1
    /// when updates are off, the cache is a reparse point or any recoverable error occurs.
    /// </summary>
    internal async Task<int> StagePlayerUpdateAsync()
    {
        var root = InstallationDirectory;
        if (!UpdatesEnabled(root))
            return 1;
        var cache = Cache(root);
        try
        {
            Directory.CreateDirectory(cache);
            if (IsLink(cache))
                return 1;
            // Opened with FileShare.None so only one background stager runs per cache; a second
            // one fails to open it with an IOException and exits with 1.
            using var processLock = new FileStream(
                Path.Combine(cache, "worker.lock"),
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.None
            );
            using var timeout = new CancellationTokenSource(PlayerUpdateTimeout);
            // Redirects are refused, and the client timeout is disabled because the 30-minute
            // token and the per-read idle timeout bound the work instead.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
            await StageAsync(http, cache, timeout.Token).ConfigureAwait(false);
            return 0;
        }
        catch (Exception error) when (Recoverable(error))
        {
            return 1;
        }
    }

    /// <summary>
    /// Gives preparation up to eight seconds; if no newer version has been announced by then, it
    /// launches whatever preparation already produced or lets the caller start normally. Once
    /// StageAsync reports a newer version, a modal dialog shows progress until preparation ends,
    /// its time budget runs out or the user chooses Open now. Returns true only when a staged
    /// release was started.
    /// </summary>
    public bool TryUpdateAtStartup(string[] args, string appName, bool player = false)
    {
        var root = InstallationDirectory;
        if (!UpdatesEnabled(root))
            return false;
        var offered = new UpdateOffer();
        var preparation = Task.Run(() => PrepareUpdateAsync(root, args, offered));
        // Returns on whichever comes first: preparation ending, the first Report from StageAsync,
        // or eight seconds.
        Task.WhenAny(preparation, offered.Available, Task.Delay(TimeSpan.FromSeconds(8)))
            .GetAwaiter()
            .GetResult();
        // Nothing newer was announced in time; preparation may still have found an already staged
        // release without downloading, and that one is launched here.
        if (!offered.Available.IsCompletedSuccessfully)
        {
            if (
                preparation.IsCompletedSuccessfully
                && Launch(preparation.Result)
            )
            {
                return true;
            }
            // A still-running preparation is abandoned here, so for the player a separate staging
            // process carries the download on.
            if (player && !preparation.IsCompleted)
                StartPlayerStagingProcess(root);
            return false;
        }
        var version = offered.Available.Result;
        using var window = new Form
        {
            Text = player ? appName + " " + DisplayVersion : appName,
            ClientSize = new(420, 138),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ControlBox = false,
            AutoScaleMode = AutoScaleMode.Dpi,
        };
        using var status = new Label
        {
            Text = $"Preparing {appName} {version}…",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        using var progressBar = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
        };
        using var cancelButton = new Button
        {
            Text = "Open now",
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            DialogResult = DialogResult.Cancel,
        };
        using var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(16),
            ColumnCount = 1,
            RowCount = 3,
        };
        layout.RowStyles.Add(new(SizeType.Percent, 100f));
        layout.RowStyles.Add(new(SizeType.Absolute, 20f));
        layout.RowStyles.Add(new(SizeType.Absolute, 44f));
        layout.Controls.Add(status, 0, 0);
        layout.Controls.Add(progressBar, 0, 1);
        layout.Controls.Add(cancelButton, 0, 2);
        window.Controls.Add(layout);
        window.CancelButton = cancelButton;
        // Set only from the Shown handler and only while the window is still open, so choosing
        // Open now leaves it null and the current build runs.
        ProcessStartInfo? launch = null;
        using var display = new System.Windows.Forms.Timer { Interval = 125 };
        // Polls the shared percentage every 125 ms on the UI thread. -1 means no byte count,
        // before the download or while extraction and verification run, and shows a marquee with
        // the verifying text; e.g. 42 shows a continuous bar at 42 and "Downloading … 42%".
        display.Tick += (_, _) =>
        {
            var percent = offered.Percent;
            var style =
                percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (progressBar.Style != style)
                progressBar.Style = style;
            if (percent >= 0)
                progressBar.Value = percent;
            status.Text = percent < 0
                ? $"Verifying and preparing {appName} {version}…"
                : $"Downloading {appName} {version}… {percent}%";
        };
        window.Shown += async (_, _) =>
        {
            display.Start();
            // Without arguments the full UpdateTimeout is allowed; with arguments the wait is
            // capped at 40 seconds.
            var visibleBudget = args.Length == 0
                ? UpdateTimeout
                : TimeSpan.FromSeconds(40);
            await Task.WhenAny(preparation, Task.Delay(visibleBudget));
            if (preparation.IsCompletedSuccessfully)
            {
                var nextLaunch = preparation.Result;
                // A null result means preparation ended without a launchable release; the Visible
                // check drops a result that arrives after the user already closed the dialog.
                if (nextLaunch is not null && window.Visible)
                    launch = nextLaunch;
            }
            if (window.Visible)
                window.Close();
        };
        window.ShowDialog();

        // Launch(null) is false, so a cancelled, failed or timed-out dialog falls through; the
        // player then hands the work to a background stager.
        if (Launch(launch))
            return true;
        if (player)
            StartPlayerStagingProcess(root);
        return false;
    }

    /// <summary>
    /// True only when Process.Start returned a process object; null or a recoverable exception
    /// means nothing was started. Only the handle is disposed, the child keeps running.
    /// </summary>
    private static bool Launch(ProcessStartInfo? launch)
    {
        if (launch is null)
            return false;
        try
        {
            using var started = Process.Start(launch);
            return started is not null;
        }
        catch (Exception error) when (Recoverable(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Returns launch info for a newer release, or null. An already staged, verified release wins
    /// without network access; otherwise StageAsync downloads and stages, reporting the version and
    /// byte progress to the offer, and the cache is searched again. One UpdateTimeout token covers
    /// both phases, and each phase swallows its own recoverable failures.
    /// </summary>
    private async Task<ProcessStartInfo?> PrepareUpdateAsync(
        string root,
        string[] args,
        UpdateOffer progress
    )
    {
        var cache = Cache(root);
        using var timeout = new CancellationTokenSource(UpdateTimeout);
        try
        {
            var staged = await FindStagedRelease(cache, timeout.Token)
                .ConfigureAwait(false);
            if (staged is not null)
                return BuildLaunch(root, staged, args);
        }
        catch (Exception error) when (Recoverable(error)) { }
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            await StageAsync(
                    http,
                    cache,
                    timeout.Token,
                    progress: progress,
                    transfer: progress.ReportTransfer
                )
                .ConfigureAwait(false);
            var staged = await FindStagedRelease(cache, timeout.Token)
                .ConfigureAwait(false);
            return staged is null ? null : BuildLaunch(root, staged, args);
        }
        catch (Exception error) when (Recoverable(error)) { }
        return null;
    }

    /// <summary>
    /// Returns null when the cache or pointer is missing or the pointed version is not newer than
    /// current, and throws when the pointer's manifest or the folder's contents fail verification;
    /// a returned path is a folder VerifyDirectory accepted.
    /// </summary>
    private async Task<string?> FindStagedRelease(string cache, CancellationToken token)
    {
        if (!Directory.Exists(cache) || IsLink(cache) || ReadPointer(cache) is not { } signed)
            return null;
        var release = VerifyManifest(signed);
        if (Version.Parse(release.Version) <= current)
            return null;
        var installed = ReleasePath(cache, release);
        await VerifyDirectory(installed, release, token).ConfigureAwait(false);
        return installed;
    }

    private ProcessStartInfo BuildLaunch(
        string root,
        string staged,
        string[] args
    )
    {
        // Arguments are added one by one to ArgumentList so each keeps its boundaries without
        // manual quoting. The root is passed as a full path without a trailing separator, the form
        // the child's InstallationDirectory compares.
        var launch = new ProcessStartInfo(Path.Combine(staged, executable))
        {
            UseShellExecute = false,
        };
        foreach (var argument in args)
            launch.ArgumentList.Add(argument);
        launch.Environment[rootVariable] = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(root)
        );
        return launch;
    }

    /// <summary>
    /// Unwraps the payload through PackagerReleaseTrust.VerifyPayload with the optional key, then
    /// rejects anything that is not schema 1 for this product on win-x64. The version must look
    /// like 1234.05.06.7 and parse as a Version, the archive size must be 1 to 250,000,000 bytes,
    /// and both digests must be 64 lowercase hex digits. Any rejection throws InvalidDataException.
    /// </summary>
    internal WindowsAppRelease VerifyManifest(
        SignedPackagerRelease signed,
        string? key = null
    )
    {
        var release = JsonSerializer.Deserialize<WindowsAppRelease>(
            PackagerReleaseTrust.VerifyPayload(signed, key),
            PackagerReleaseTrust.Json
        );
        if (
            release is null
            || release.SchemaVersion != 1
            || release.Product != product
            || release.Runtime != "win-x64"
            || !ReleaseVersion().IsMatch(release.Version ?? "")
            || !Version.TryParse(release.Version, out _)
            || release.Bytes <= 0
            || release.Bytes > 250_000_000
            || !Hash().IsMatch(release.Sha256 ?? "")
            || !Hash().IsMatch(release.InventorySha256 ?? "")
        )
        {
            throw new InvalidDataException("Unsupported Windows app update manifest.");
        }
        return release;
    }

    /// <summary>
    /// Stages the feed's release when it is newer than current. The order matters: the folder is
    /// built under a random name, verified and probed, moved to its final name, verified again, and
    /// only then is active.json replaced, so the pointer never names a folder that has not passed
    /// VerifyDirectory.
    /// </summary>
    internal async Task StageAsync(
        HttpClient http,
        string cache,
        CancellationToken token,
        string? key = null,
        IProgress<Version>? progress = null,
        Action<int?>? transfer = null
    )
    {
        using var response = await http.GetAsync(
                feed,
                HttpCompletionOption.ResponseHeadersRead,
                token
            )
            .ConfigureAwait(false);
        // A failing feed response just ends the attempt, while archive downloads use
        // EnsureSuccessStatusCode and throw.
        if (!response.IsSuccessStatusCode)
            return;
        var manifest = await ReadManifest(response.Content, token).ConfigureAwait(false);
        var signed =
            JsonSerializer.Deserialize<SignedPackagerRelease>(
                manifest,
                PackagerReleaseTrust.Json
            ) ?? throw new InvalidDataException("Empty Windows app update feed.");
        var release = VerifyManifest(signed, key);
        var releaseVersion = Version.Parse(release.Version);
        if (releaseVersion <= current)
            return;
        // Announces the newer version before any download, which is what makes TryUpdateAtStartup
        // show its dialog.
        progress?.Report(releaseVersion);
        Directory.CreateDirectory(cache);
        // Checked after CreateDirectory because IsLink needs an existing path.
        if (IsLink(cache))
            throw new InvalidDataException("Windows app update cache is a reparse point.");
        var final = ReleasePath(cache, release);
        // All scratch names share one random stem inside the cache, so attempts do not collide and
        // the finally block can remove them by name.
        var temporary = Path.Combine(cache, Guid.NewGuid().ToString("N"));
        var archive = temporary + ".zip";
        var next = temporary + ".json";
        string? transport = null;
        var successfulDownloadBytes = 0L;
        // Held until the method returns; another staging attempt waits here, so pointer checks,
        // folder moves and the active.json swap are not interleaved.
        using var updateLock = await OpenUpdateLock(cache, token)
            .ConfigureAwait(false);
        try
        {
            // If the pointer already names a newer verified release, this older one is not staged;
            // an equal version still proceeds.
            if (ReadPointer(cache) is { } existing)
            {
                try
                {
                    if (
                        Version.Parse(VerifyManifest(existing, key).Version)
                        > Version.Parse(release.Version)
                    )
                    {
                        return;
                    }
                }
                catch (Exception error) when (Recoverable(error))
                {
                    // A partial replacement cannot outrank or delay a verified release.
                }
            }
            // An existing final folder is reused if it verifies; a corrupt one is renamed to the
            // stem plus .bad so a fresh copy can take its name. Cancellation during this check
            // propagates instead of counting as corruption.
            if (Directory.Exists(final))
            {
                try
                {
                    await VerifyDirectory(final, release, token).ConfigureAwait(false);
                }
                catch (Exception error) when (Recoverable(error) && error is not OperationCanceledException)
                {
                    Directory.Move(final, temporary + ".bad");
                }
            }
            if (!Directory.Exists(final))
            {
                var artifact = product == "misavex-pdf-reader"
                    ? "MISAVEX-6.0-PDF-Reader"
                    : "MISAVEX-Player";
                // Null means no usable delta, and the full archive is then fetched into the same
                // scratch paths; the delta attempt clears them on failure, since SaveDownload
                // opens with CreateNew.
                var deltaBytes = await TryPrepareDeltaAsync(
                        http,
                        archive,
                        temporary,
                        release,
                        token,
                        transfer
                    )
                    .ConfigureAwait(false);
                // Records which download path ran and how many bytes it fetched, for the summary
                // below; it stays null when a verified folder was reused.
                transport = deltaBytes is null ? "full" : "delta";
                successfulDownloadBytes = deltaBytes ?? release.Bytes;
                if (deltaBytes is null)
                {
                    // The archive name is the product prefix, "-payload-win-x64-", the version and
                    // ".zip", resolved beside the feed.
                    await FetchArchiveAsync(
                            http,
                            artifact + "-payload-win-x64-" + release.Version + ".zip",
                            archive,
                            release.Bytes,
                            release.Sha256,
                            transfer,
                            token
                        )
                        .ConfigureAwait(false);
                    await PackagerUpdater.ExtractAsync(archive, temporary, true, token)
                        .ConfigureAwait(false);
                    await VerifyDirectory(temporary, release, token)
                        .ConfigureAwait(false);
                    await Probe(temporary, token).ConfigureAwait(false);
                }
                // Retried briefly because an IOException from the rename can be transient.
                await MoveWithRetryAsync(
                        () => Directory.Move(temporary, final),
                        token
                    )
                    .ConfigureAwait(false);
            }
            // Verified again after the move so the folder the pointer will name is itself checked.
            await VerifyDirectory(final, release, token).ConfigureAwait(false);
            // The signed manifest is written to a scratch file and then moved over active.json
            // with overwrite, so the pointer is replaced in one rename.
            await File.WriteAllTextAsync(
                    next,
                    JsonSerializer.Serialize(signed, PackagerReleaseTrust.Json),
                    token
                )
                .ConfigureAwait(false);
            await MoveWithRetryAsync(
                    () => File.Move(next, Path.Combine(cache, "active.json"), true),
                    token
                )
                .ConfigureAwait(false);
            // Only the player writes last-update.json, and only when this run downloaded
            // something; a failure here is swallowed because the release is already active.
            if (transport is not null && product == "misavex-windows-player")
            {
                try
                {
                    var summary = new
                    {
                        previous = DisplayVersion,
                        version = release.Version,
                        transport,
                        transferredBytes = successfulDownloadBytes,
                    };
                    await File.WriteAllTextAsync(
                            next,
                            JsonSerializer.Serialize(summary),
                            token
                        )
                        .ConfigureAwait(false);
                    File.Move(next, Path.Combine(cache, "last-update.json"), true);
                }
                catch (Exception error) when (Recoverable(error))
                {
                    // The verified release remains staged; its summary is optional.
                }
            }
        }
        finally
        {
            // Removes this attempt's scratch items; File.Delete does nothing for a file that no
            // longer exists.
            try
            {
                File.Delete(archive);
                File.Delete(next);
                if (Directory.Exists(temporary))
                    Directory.Delete(temporary, true);
            }
            catch (Exception error)
                when (error is IOException or UnauthorizedAccessException)
            {
                // An orphan cache item is unreferenced and never becomes authoritative.
            }
        }
    }

    /// <summary>
    /// Calls move until it succeeds, retrying an IOException every 100 ms for about two seconds by
    /// TickCount64; after the deadline the next IOException propagates, and cancellation stops the
    /// loop at once.
    /// </summary>
    private static async Task MoveWithRetryAsync(
        Action move,
        CancellationToken token
    )
    {
        long deadline = Environment.TickCount64 + 2000;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                move();
                return;
            }
            catch (IOException) when (Environment.TickCount64 < deadline)
            {
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Takes update.lock exclusively, retrying every 350 ms while the open fails with
    /// sharing-violation code 32 in the HResult's low 16 bits; other IO errors propagate. Only the
    /// token limits the wait, and disposing the stream releases the lock.
    /// </summary>
    private static async Task<FileStream> OpenUpdateLock(
        string cache,
        CancellationToken token
    )
    {
        var path = Path.Combine(cache, "update.lock");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None
                );
            }
            catch (IOException error)
                when ((error.HResult & 0xffff) == 32)
            {
                await Task.Delay(350, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Reports 0 first so the dialog switches to a bar, resolves name relative to the feed URI so
    /// it replaces the feed's last path segment, and reports null afterwards so the dialog shows
    /// the verifying state during extraction.
    /// </summary>
    private async Task FetchArchiveAsync(
        HttpClient http,
        string name,
        string archive,
        long bytes,
        string digest,
        Action<int?>? transfer,
        CancellationToken token
    )
    {
        transfer?.Invoke(0);
        using var response = await http.GetAsync(
                new Uri(new Uri(feed), name),
                HttpCompletionOption.ResponseHeadersRead,
                token
            )
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await SaveDownload(response.Content, archive, bytes, digest, token, transfer)
            .ConfigureAwait(false);
        transfer?.Invoke(null);
    }

    /// <summary>
    /// Tries to assemble the new release in temporary from a delta plus files of the running
    /// installation, returning the delta size or null to request the full archive. Only the player
    /// uses deltas, at most three may be listed, and only one built from exactly DisplayVersion,
    /// smaller than the full archive and with well-formed digests is tried.
    /// </summary>
    private async Task<long?> TryPrepareDeltaAsync(
        HttpClient http,
        string archive,
        string temporary,
        WindowsAppRelease release,
        CancellationToken token,
        Action<int?>? transfer
    )
    {
        if (product != "misavex-windows-player"
            || release.Deltas is not { Length: > 0 and <= 3 })
            return null;
        var delta = release.Deltas.FirstOrDefault(
            delta =>
                delta is not null
                && delta.FromVersion == DisplayVersion
        );
        if (
            delta is null
            || delta.Bytes <= 0
            || delta.Bytes >= release.Bytes
            || !Hash().IsMatch(delta.Sha256 ?? "")
            || !Hash().IsMatch(delta.FromInventorySha256 ?? "")
        )
            return null;
        // The running assembly's folder supplies reusable files; its SHA256SUMS.txt must be at
        // most 1 MiB and hash to the delta's FromInventorySha256, tying this installation to the
        // one the delta was built from.
        var source = Path.GetDirectoryName(typeof(WindowsAppUpdates).Assembly.Location)!;
        try
        {
            await using (
                var installedInventory = File.OpenRead(ReusableFile(source, "SHA256SUMS.txt"))
            )
            {
                if (
                    installedInventory.Length > 1_048_576
                    || Convert.ToHexStringLower(
                        await SHA256.HashDataAsync(installedInventory, token).ConfigureAwait(false)
                    ) != delta.FromInventorySha256
                )
                    return null;
            }
            var assetName =
                $"MISAVEX-Player-delta-win-x64-{delta.FromVersion}-to-{release.Version}.zip";
            await FetchArchiveAsync(
                    http,
                    assetName,
                    archive,
                    delta.Bytes,
                    delta.Sha256,
                    transfer,
                    token
                )
                .ConfigureAwait(false);
            await PackagerUpdater.ExtractAsync(archive, temporary, true, token)
                .ConfigureAwait(false);
            // The new release's inventory, checked against the signed InventorySha256, lists every
            // file the release needs; files the delta already supplied are kept and each other one
            // is copied from the installed folder.
            var inventory = await PackagerUpdater.ReadInventoryAsync(
                    temporary,
                    release.InventorySha256,
                    token
                )
                .ConfigureAwait(false);
            foreach (var relative in inventory.Keys)
            {
                var destination = PackagerUpdater.SafeArchivePath(temporary, relative);
                if (File.Exists(destination))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var input = File.OpenRead(
                    ReusableFile(source, relative)
                );
                await using var output = new FileStream(
                    destination,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    131_072,
                    useAsync: true
                );
                await input.CopyToAsync(output, token).ConfigureAwait(false);
            }
            // The assembled tree must pass the same verification and startup probe as a full
            // download before it counts.
            await VerifyDirectory(temporary, release, token).ConfigureAwait(false);
            await Probe(temporary, token).ConfigureAwait(false);
            return delta.Bytes;
        }
        catch (Exception error)
            when (Recoverable(error) && !token.IsCancellationRequested)
        {
            File.Delete(archive);
            if (Directory.Exists(temporary))
                Directory.Delete(temporary, true);
            return null;
        }
    }

    /// <summary>
    /// Resolves relative under directory and throws if directory, the target or any folder between
    /// them is a reparse point. The walk ends when the string equals directory, so the path must be
    /// built from that same string; a missing file makes GetAttributes throw, which ends the delta
    /// attempt.
    /// </summary>
    private static string ReusableFile(string directory, string relative)
    {
        if (IsLink(directory))
            throw new InvalidDataException("Unsafe source installation.");
        var path = PackagerUpdater.SafeArchivePath(directory, relative);
        for (
            var parent = path;
            parent != directory;
            parent = Path.GetDirectoryName(parent)!
        )
        {
            if (IsLink(parent))
                throw new InvalidDataException(
                    "Update source contains a reparse point."
                );
        }
        return path;
    }

    /// <summary>
    /// Accepts a folder only if it holds no reparse points and its files, as forward-slash relative
    /// paths without SHA256SUMS.txt, equal exactly the verified inventory, so extra or missing
    /// files fail. The inventory must contain the executable, its .dll and every required path but
    /// not the marker that UpdatesEnabled looks for, and the .dll version must equal the release
    /// version, e.g. "1234.05.06.7" parses to 1234.5.6.7.
    /// </summary>
    private async Task VerifyDirectory(
        string directory,
        WindowsAppRelease release,
        CancellationToken token
    )
    {
        if (IsLink(directory))
            throw new InvalidDataException(
                "The Windows app update directory is a reparse point."
            );
        var actual = new HashSet<string>(StringComparer.Ordinal);
        // Descends only into real subfolders; a reparse point anywhere aborts verification rather
        // than being followed.
        static void CollectFiles(string parent, string directory, HashSet<string> paths)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(parent))
            {
                if (IsLink(entry))
                    throw new InvalidDataException(
                        "Windows app update inventory contains a reparse point."
                    );
                if (Directory.Exists(entry))
                    CollectFiles(entry, directory, paths);
                else
                    paths.Add(Path.GetRelativePath(directory, entry).Replace('\\', '/'));
            }
        }
        CollectFiles(directory, directory, actual);
        var expected = await PackagerUpdater.VerifyInventoryAsync(
                directory,
                release.InventorySha256,
                token
            )
            .ConfigureAwait(false);
        actual.Remove("SHA256SUMS.txt");
        if (
            !expected.SetEquals(actual)
            || !expected.Contains(executable)
            || !expected.Contains(assemblyFile)
            || !required.All(expected.Contains)
            || expected.Contains(marker)
            || AssemblyName.GetAssemblyName(Path.Combine(directory, assemblyFile)).Version!
                != Version.Parse(release.Version)
        )
        {
            throw new InvalidDataException(
                "The Windows app update inventory or executable version differs."
            );
        }
    }

    /// <summary>
    /// Updates are on for a root only while the marker file exists there and the optional
    /// predicate, when given, accepts the root; a recoverable error counts as off.
    /// </summary>
    private bool UpdatesEnabled(string root)
    {
        try
        {
            return File.Exists(Path.Combine(root, marker))
                && (installationCompatible?.Invoke(root) ?? true);
        }
        catch (Exception error) when (Recoverable(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the candidate hidden with --update-probe and requires exit code 0 within 15 seconds or
    /// the outer token; on timeout, cancellation or another wait failure the process tree is killed
    /// if still running and the exception rethrown.
    /// </summary>
    private async Task Probe(string directory, CancellationToken token)
    {
        var start = new ProcessStartInfo(Path.Combine(directory, executable))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("--update-probe");
        using var process =
            Process.Start(start) ?? throw new IOException("Windows app update did not start.");
        using var linkedTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        linkedTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await process.WaitForExitAsync(linkedTimeout.Token).ConfigureAwait(false);
        }
        catch
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidDataException("Windows app update failed its startup check.");
    }

    /// <summary>
    /// Reads in 4 KiB chunks and throws as soon as the total would pass 24,576 bytes, so a large
    /// body is never buffered; six full chunks reach the limit exactly and any further byte throws.
    /// </summary>
    private static async Task<byte[]> ReadManifest(
        HttpContent content,
        CancellationToken token
    )
    {
        using var output = new MemoryStream();
        await using var input = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        var buffer = new byte[4096];
        while (true)
        {
            var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read <= 0)
                break;
            if (output.Length + read > 24_576)
                throw new InvalidDataException("Windows app update feed exceeds its size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Streams the archive into a file that must not exist yet while hashing it, and reports
    /// written * 100 / expectedBytes, e.g. 50,000,000 of 200,000,000 bytes gives 25. The result
    /// must match the signed size and SHA-256 exactly.
    /// </summary>
    private static async Task SaveDownload(
        HttpContent content,
        string path,
        long expectedBytes,
        string expectedHash,
        CancellationToken token,
        Action<int?>? transfer
    )
    {
        await using var input = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var output = File.Open(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None
        );
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long written = 0;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        while (true)
        {
            // CancelAfter restarts the timer each pass, so the 90-second limit applies per read,
            // not to the whole download.
            idle.CancelAfter(DownloadIdleTimeout);
            var read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
            if (read == 0)
                break;
            // Checked before hashing or writing, so an oversized body stops at the first excess
            // chunk and the percentage never passes 100.
            if ((written += read) > expectedBytes)
                throw new InvalidDataException("Windows app archive exceeds the signed size.");
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            transfer?.Invoke((int)(written * 100 / expectedBytes));
        }
        if (
            written != expectedBytes
            || Convert.ToHexStringLower(hash.GetHashAndReset()) != expectedHash
        )
        {
            throw new InvalidDataException(
                "Windows app archive differs from the signed release."
            );
        }
    }

    /// <summary>
    /// Returns the signed pointer from active.json without verifying it, or null when the file is
    /// missing, over 24,576 bytes or a reparse point; callers pass it through VerifyManifest, and
    /// malformed JSON throws.
    /// </summary>
    private static SignedPackagerRelease? ReadPointer(string cache)
    {
        var pointer = new FileInfo(Path.Combine(cache, "active.json"));
        return !pointer.Exists || pointer.Length > 24_576 || IsLink(pointer.FullName)
            ? null
            : JsonSerializer.Deserialize<SignedPackagerRelease>(
                File.ReadAllText(pointer.FullName),
                PackagerReleaseTrust.Json
            );
    }

    /// <summary>
    /// GetAttributes throws for a missing path, so callers check existence first or treat the
    /// exception as a failed attempt.
    /// </summary>
    private static bool IsLink(string path) =>
        File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

    private string Cache(string root) => Path.Combine(root, cacheName);
    /// <summary>
    /// Folder name is the version, a dash and the first 16 hex digits of the archive digest, so
    /// differently built archives of one version stage into different folders.
    /// </summary>
    internal static string ReleasePath(string cache, WindowsAppRelease release) =>
        Path.Combine(cache, release.Version + "-" + release.Sha256[..16]);

    /// <summary>
    /// Exceptions that end an update attempt quietly so the app continues as is; anything else
    /// propagates. Cancellation is included so timeouts behave like other failures.
    /// </summary>
    private static bool Recoverable(Exception error) =>
        error
            is IOException
                or InvalidDataException
                or UnauthorizedAccessException
                or HttpRequestException
                or CryptographicException
                or BadImageFormatException
                or JsonException
                or FormatException
                or ArgumentException
                or KeyNotFoundException
                or System.ComponentModel.Win32Exception
                or OperationCanceledException
                or InvalidOperationException;

    /// <summary>
    /// Shared by the preparation task and the UI. RunContinuationsAsynchronously keeps the
    /// reporting thread from running waiters' continuations inline; the percentage is written by
    /// the download thread and read by the dialog timer through Volatile, with -1 meaning no
    /// percentage.
    /// </summary>
    private sealed class UpdateOffer : IProgress<Version>
    {
        private readonly TaskCompletionSource<Version> available = new(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        private int percent = -1;
        internal Task<Version> Available => available.Task;
        internal int Percent => Volatile.Read(ref percent);
        /// <summary>
        /// TrySetResult keeps the first reported version and ignores later ones.
        /// </summary>
        public void Report(Version version) => available.TrySetResult(version);
        internal void ReportTransfer(int? value) =>
            Volatile.Write(ref percent, value ?? -1);
    }

    /// <summary>
    /// Four-digit major, two-digit minor and build, and a revision of one to five digits, the same
    /// shape DisplayVersion produces.
    /// </summary>
    [GeneratedRegex(@"^\d{4}\.\d{2}\.\d{2}\.\d{1,5}$")]
    private static partial Regex ReleaseVersion();

    /// <summary>
    /// Exactly 64 lowercase hex digits, the form Convert.ToHexStringLower produces for the
    /// comparisons above.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{64}$")]
    private static partial Regex Hash();
}

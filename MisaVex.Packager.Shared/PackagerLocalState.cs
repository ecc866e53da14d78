/*
 * Resolves per-user state, configuration, cache and log directories for the running executable's
 * family, using an absolute override variable if set, otherwise Windows local application data or
 * XDG locations. Reading LogDirectory runs EnsureMigrated, which copies logs and preferences out
 * of legacy roots once per data directory per process, under a cross-process lock file, checks
 * each copy by SHA-256 and rewrites history log paths. Configuration reset and cache removal first
 * require that no other packager process runs from the install or cache roots, then delete
 * directories but refuse reparse points. PackagerJobHistory stores each job as its own JSON file
 * and reads back the newest ones.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
namespace MisaVex.Packager.Shared;
/// <summary>Stable per-user storage independent of versioned installation roots.</summary>
public static class PackagerLocalState {
    /// <summary>
    /// MigrationSync guards Migrated, which records the data directories already migrated in this
    /// process, compared case-insensitively, so later LogDirectory reads skip the copy work.
    /// </summary>
    private static readonly object MigrationSync = new();
    private static readonly HashSet<string> Migrated = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The binary-root variable wins over the install-root variable; when neither is set, the
    /// application's base directory is used.
    /// </summary>
    public static string InstallRoot => Path.GetFullPath(Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_BINARY_ROOT") ?? Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_INSTALL_ROOT") ?? AppContext.BaseDirectory);
    /// <summary>Selects a separate package state family for each executable.</summary>
    public static string Family => ResolveFamily(Assembly.GetEntryAssembly()?.GetName().Name);
    /// <summary>
    /// Matching ignores case, so "ContentPackager.Cli" or "pdf-web-content-packager" gives "PDF",
    /// while a null name or "PackagerCli" gives "Media".
    /// </summary>
    internal static string ResolveFamily(string? name) => name is not null && (name.Contains("ContentPackager", StringComparison.OrdinalIgnoreCase) || name.Contains("content-packager", StringComparison.OrdinalIgnoreCase) || name.Contains("PDF-Web-Content-Packager", StringComparison.OrdinalIgnoreCase)) ? "PDF" : "Media";
    /// <summary>An absolute override used by brokers and tests.</summary>
    private static string? OverrideRoot {
        // An unset or empty variable yields null so callers fall back to platform paths; a
        // relative value throws instead of resolving against the current directory.
        get {
            var value = Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_USER_DATA_ROOT");
            if (string.IsNullOrEmpty(value)) return null;
            if (!Path.IsPathFullyQualified(value)) throw new IOException("MISAVEX_PACKAGER_USER_DATA_ROOT must be absolute.");
            return Path.GetFullPath(value);
        }
    }
    /// <summary>
    /// With the override set, DataDirectory is exactly that root with no family subfolder; on other
    /// platforms the family is lowercased, for example ~/.local/state/misavex-packager/media.
    /// </summary>
    public static string DataDirectory => OverrideRoot ?? (OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvefen", "MISAVEX 6.0 Packager", Family) : Path.Combine(Xdg("XDG_STATE_HOME", ".local/state"), "misavex-packager", Family.ToLowerInvariant()));
    /// <summary>
    /// Only non-Windows runs without an override get a separate XDG configuration directory;
    /// otherwise it nests under DataDirectory as "preferences", and CacheDirectory below follows
    /// the same rule.
    /// </summary>
    public static string ConfigurationDirectory => OverrideRoot is null && !OperatingSystem.IsWindows() ? Path.Combine(Xdg("XDG_CONFIG_HOME", ".config"), "misavex-packager", Family.ToLowerInvariant()) : Path.Combine(DataDirectory, "preferences");
    public static string CacheDirectory => OverrideRoot is null && !OperatingSystem.IsWindows() ? Path.Combine(Xdg("XDG_CACHE_HOME", ".cache"), "misavex-packager", Family.ToLowerInvariant()) : Path.Combine(DataDirectory, "Cache");
    public static string UpdateDirectory => Path.Combine(CacheDirectory, "Updates");
    /// <summary>
    /// Each read triggers migration and creates the directory, so callers can write logs
    /// immediately.
    /// </summary>
    public static string LogDirectory { get { EnsureMigrated(); var value = Path.Combine(DataDirectory, "Logs"); Directory.CreateDirectory(value); return value; } }

    private static string Xdg(string variable, string fallback) {
        var value = Environment.GetEnvironmentVariable(variable);
        // An empty or relative XDG value is ignored and the fallback is taken under the user
        // profile, for example ".cache" becomes ~/.cache.
        return !string.IsNullOrEmpty(value) && Path.IsPathFullyQualified(value) ? value : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallback);
    }
    /// <summary>Copies the previous undocumented installation-root storage once. New files are never overwritten.</summary>
    public static void EnsureMigrated() {
        // The in-process lock is taken before the file lock, and the Migrated check comes first so
        // an already migrated directory never touches the lock file. The marker file written by
        // ResetConfiguration suppresses both legacy imports.
        lock (MigrationSync) {
            if (Migrated.Contains(DataDirectory)) return;
            Directory.CreateDirectory(DataDirectory);
            using var migrationLock = OpenMigrationLock(DataDirectory);
            if (!File.Exists(Path.Combine(DataDirectory, ".legacy-import-disabled"))) {
                MigrateFrom(InstallRoot, DataDirectory, ConfigurationDirectory);
                if (OverrideRoot is null) MigrateFrom(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvefen", "MISAVEX Packager"), DataDirectory, ConfigurationDirectory);
            }
            Migrated.Add(DataDirectory);
        }
    }

    internal static FileStream OpenMigrationLock(string directory, string lockFile = ".migration.lock") {
        // FileShare.None makes the lock exclusive across processes until the returned stream is
        // disposed. Attempts 0 to 99 sleep 50 ms after an IOException; the failure on attempt 100
        // propagates, so waiting lasts roughly five seconds.
        for (var attempt = 0;; attempt++) {
            try { return new FileStream(Path.Combine(directory, lockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 100) { Thread.Sleep(50); }
        }
    }

    internal static void MigrateFrom(string legacyRoot, string stateRoot, string configRoot) {
        // Returning when both roots are the same path keeps the install root from being copied
        // onto itself, for example when the override points at the install directory.
        legacyRoot = Path.GetFullPath(legacyRoot); stateRoot = Path.GetFullPath(stateRoot);
        if (string.Equals(legacyRoot, stateRoot, StringComparison.OrdinalIgnoreCase)) return;
        // Two pairs are copied: legacy Logs into the new Logs, and legacy preferences into the
        // configuration directory.
        foreach (var (source, destination) in new[] { (Path.Combine(legacyRoot, "Logs"), Path.Combine(stateRoot, "Logs")), (Path.Combine(legacyRoot, "preferences"), configRoot) }) {
            if (!Directory.Exists(source) || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) continue;
            // A destination inside the source would be picked up by the recursive enumeration of
            // that same source, so this case is rejected before anything is copied.
            if (Path.GetFullPath(destination).StartsWith(Path.GetFullPath(source) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("The new user data directory must be outside the legacy data being imported.");
            // Copy to a temporary sibling and publish only after verifying the complete destination.
            foreach (var file in Directory.EnumerateFiles(source, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })) {
                var target = Path.Combine(destination, Path.GetRelativePath(source, file));
                // Files that already exist are never overwritten, so running migration again only
                // fills in missing files.
                if (File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The random suffix keeps concurrent migrations from sharing a temporary file.
                var temporary = target + ".migration-" + Guid.NewGuid().ToString("N");
                try {
                    File.Copy(file, temporary);
                    using (var expected = File.OpenRead(file)) using (var actual = File.OpenRead(temporary)) {
                        if (!SHA256.HashData(expected).AsSpan().SequenceEqual(SHA256.HashData(actual))) throw new IOException("User data migration verification failed.");
                    }
                    // Move without overwrite throws if another writer created the target first;
                    // that case is swallowed, other IO errors propagate, and finally removes any
                    // leftover temporary file.
                    try { File.Move(temporary, target); }
                    catch (IOException) when (File.Exists(target)) { /* Another process won. Never replace the newer copy. */ }
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        // Logs embed their containing path. Do not copy stale absolute paths to a new machine/container.
        var legacyHistory = Path.Combine(stateRoot, "Logs", "History");
        // Every history file in the new Logs/History folder is scanned, including ones that
        // existed before this import; reparse points are skipped.
        if (Directory.Exists(legacyHistory)) foreach (var historyFile in Directory.EnumerateFiles(legacyHistory, "*.json")) if ((File.GetAttributes(historyFile) & FileAttributes.ReparsePoint) == 0) try {
            // Only JSON parse failures are skipped; I/O and access errors propagate to the caller.
            var old = JsonSerializer.Deserialize<PackagerJob>(File.ReadAllText(historyFile));
            var oldLogs = Path.Combine(legacyRoot, "Logs") + Path.DirectorySeparatorChar;
            // Example: with legacy root /opt/app, LogPath /opt/app/Logs/a/b.log gives relative
            // path a/b.log and becomes stateRoot/Logs/a/b.log.
            if (old?.LogPath?.StartsWith(oldLogs, StringComparison.OrdinalIgnoreCase) == true) {
                var relative = Path.GetRelativePath(Path.Combine(legacyRoot, "Logs"), old.LogPath);
                // A relative path starting with ".." would point outside the legacy Logs folder,
                // so such rows keep their path.
                if (!relative.StartsWith("..")) {
                    // Writing a sibling and moving it with overwrite replaces the history file in
                    // one rename instead of leaving it half-written.
                    var newHistory = historyFile + ".new";
                    File.WriteAllText(newHistory, JsonSerializer.Serialize(old with { LogPath = Path.Combine(stateRoot, "Logs", relative) }));
                    File.Move(newHistory, historyFile, true);
                }
            }
        } catch (JsonException) { /* Unreadable historical rows are simply not migrated. */ }
    }

    /// <summary>For tests, brokers, and clean custom deployments; copies but never deletes legacy data.</summary>
    public static void Import(string legacyRoot) {
        // Unlike EnsureMigrated, this ignores the Migrated set and the import-disabled marker, but
        // it takes the same lock file.
        Directory.CreateDirectory(DataDirectory);
        using var migrationLock = OpenMigrationLock(DataDirectory);
        MigrateFrom(legacyRoot, DataDirectory, ConfigurationDirectory);
    }
    /// <summary>Clears configuration without terminating the GUI or job that requested the reset.</summary>
    public static void ResetConfiguration() { EnsureMaintenanceIsIdle(); Directory.CreateDirectory(DataDirectory); using var migrationLock = OpenMigrationLock(DataDirectory); File.WriteAllText(Path.Combine(DataDirectory, ".legacy-import-disabled"), "Legacy import disabled after explicit configuration removal.\n"); if (OperatingSystem.IsWindows()) PackagerCredentialProfileStore.DeleteAll(); foreach (var path in new[] { Path.Combine(DataDirectory, "Logs"), ConfigurationDirectory }) DeleteOwnedDirectory(path); lock (MigrationSync) Migrated.Remove(DataDirectory); }
    /// <summary>
    /// Uses the same idle check as configuration reset; on Windows or with an override the cache is
    /// DataDirectory/Cache.
    /// </summary>
    public static void RemoveUpdateCache() { EnsureMaintenanceIsIdle(); DeleteOwnedDirectory(CacheDirectory); }

    /// <summary>Fails closed while any package GUI/CLI process can view job files, packaged output, or updater executables.</summary>
    private static void EnsureMaintenanceIsIdle() {
        // Only processes with these two names are examined, and the current process is skipped.
        foreach (var name in new[] { "MISAVEX-6.0-Desktop-Packager", "misavex-packager-cli" })
            foreach (var process in Process.GetProcessesByName(name)) using (process) {
                if (process.Id == Environment.ProcessId) continue;
                string? executable;
                // A process that exits meanwhile is skipped, while one whose module path cannot be
                // read counts as busy and stops the operation.
                try { executable = process.MainModule?.FileName; }
                catch (InvalidOperationException) { continue; }
                catch (Win32Exception) { throw new IOException("Close Media Packager and its CLI jobs before changing configuration."); }
                // A root gets exactly one trailing separator, so /opt/app matches /opt/app/x but
                // not /opt/app2/x.
                if (executable is not null && new[] { InstallRoot, CacheDirectory }.Any(root => executable.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new IOException("Close Media Packager and its CLI jobs before changing configuration.");
            }
    }
    /// <summary>
    /// Deletion is depth-first; a reparse point at the root or anywhere below throws, and entries
    /// handled before it have already been deleted by then.
    /// </summary>
    private static void DeleteOwnedDirectory(string path) {
        if (!Directory.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing to remove redirected application data.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing to remove redirected application data.");
            else if (Directory.Exists(entry)) DeleteOwnedDirectory(entry); else File.Delete(entry);
        Directory.Delete(path);
    }
}
/// <summary>Persistent, UTF-8 JSON metadata for every user-initiated package operation.</summary>
public sealed record PackagerJob(string Id, string Version, string Command, string Source, string Output, string Status, string Phase, DateTimeOffset StartedAt, DateTimeOffset? FinishedAt, int ProcessId, string LogPath, string? SessionId = null, string? Error = null, int? ExitCode = null, string? ContentKind = null);
/// <summary>Local history of package operations.</summary>
public sealed class PackagerJobHistory {
    /// <summary>
    /// Holds the folder with one JSON file per job, created by the constructor.
    /// </summary>
    private readonly string _directory;
    /// <summary>Creates an isolated history directory for tests; null selects the product's controlled local state.</summary>
    public PackagerJobHistory(string? directory = null) { _directory = directory ?? Path.Combine(PackagerLocalState.LogDirectory, "History"); Directory.CreateDirectory(_directory); }
    public void Save(PackagerJob job) {
        // The "N" format allows only 32 hex digits, so the id cannot add separators or other path
        // parts to the file name.
        if (!Guid.TryParseExact(job.Id, "N", out _)) throw new ArgumentException("Invalid job identifier.");
        var path = Path.Combine(_directory, job.Id + ".json");
        // The temporary file sits in the same folder, so the overwrite move is a rename that
        // replaces the previous row for this job.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try {
            File.WriteAllText(temporary, JsonSerializer.Serialize(job, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public IReadOnlyList<PackagerJob> Read(int maximum = 200) {
        var jobs = new List<PackagerJob>();
        // Files are chosen by newest write time before parsing; with maximum 200 and 250 files,
        // the 50 least recently written are never read.
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(maximum)) {
            try {
                var job = JsonSerializer.Deserialize<PackagerJob>(File.ReadAllText(file));
                // A file containing the JSON literal null deserializes to null and is skipped.
                if (job is null) continue;
                // Never trust a persisted Running row unless that exact process and start time are still alive.
                if (job.Status == "Running" && !IsAlive(job))
                    job = job with { Status = "Interrupted", Error = "The process stopped before recording a result. Retain protected output and resume upload if encryption completed." };
                // The Interrupted status appears only in the returned list; the file on disk still
                // says Running.
                jobs.Add(job);
            } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* Ignore unreadable, foreign, or stale-format rows. */ }
        }
        // After selection by write time, the result is re-sorted by start time, newest first.
        return jobs.OrderByDescending(j => j.StartedAt).ToArray();
    }
    private static bool IsAlive(PackagerJob job) {
        // A live process counts only if it started no later than the job, so a reused process id
        // from a later-started program reads as not alive; lookup errors also return false.
        try { using var process = Process.GetProcessById(job.ProcessId); return !process.HasExited && process.StartTime.ToUniversalTime() <= job.StartedAt.UtcDateTime; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }
}

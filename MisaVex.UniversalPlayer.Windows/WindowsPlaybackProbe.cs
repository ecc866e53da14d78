/*
 * Gathers Windows machine and display facts for protected playback. Report builds a one-off
 * observation, Read builds the signals checked against WindowsPlaybackRules, and RemoteSession
 * classifies the current session on its own. Report and Read both list the active display paths
 * through QueryDisplayConfig in ActivePaths. They then resolve each path's output technology, and
 * whether its source is the primary screen, through DisplayConfigGetDeviceInfo. Report caches
 * machine identity from the registry BIOS key for the whole process, while Read rereads it through
 * Guest on each call and runs only the native queries whose checks the rules leave on.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MisaVex.ProtectedContent.Core;
using Microsoft.Win32;

namespace MisaVex.UniversalPlayer.Windows;

internal static class WindowsPlaybackProbe
{
    /// <summary>
    /// Read once per process on first use. ReadMachine catches its own registry failures and
    /// returns nulls, so the Lazy caches a result instead of an exception.
    /// </summary>
    private static readonly Lazy<(string? Manufacturer, string? Model, bool? Vmware)> Machine = new(ReadMachine);

    internal static WindowsReportObservation Report(bool presented, Guid? installation = null)
    {
        (string? manufacturer, string? model, bool? vmware) = Machine.Value;
        // A null result means the display configuration could not be read. In that case both the
        // path count and hdmiMode are reported as null.
        DisplayPath[]? paths = ActivePaths();
        // Trailing NUL characters are trimmed so the name can equal the native source name
        // compared in IsPrimarySource.
        string? primary = Screen.PrimaryScreen?.DeviceName.TrimEnd('\0');
        string? hdmiMode = null;
        if (paths != null)
        {
            // Output technology 5 is what this class treats as HDMI, the same value Read checks.
            DisplayPath[] hdmiPaths = paths.Where(path => OutputTechnology(path) == 5).ToArray();
            // The checks run in order. With no HDMI paths the mode is "none". If any HDMI path
            // shares its source adapter and id with another path, it is "duplicated". If the whole
            // topology has a single path, it is "primary". Otherwise the mode stays null for the
            // per-path check below.
            hdmiMode = hdmiPaths.Length == 0 ? "none" : hdmiPaths.Any(path => paths.Count(other => other.SourceAdapter == path.SourceAdapter && other.SourceId == path.SourceId) > 1) ? "duplicated" : paths.Length == 1 ? "primary" : null;
            if (hdmiMode == null)
            {
                // With several HDMI paths and no duplication, a single non-primary source marks
                // the layout extended. All-primary gives "primary", and any undecided result
                // leaves hdmiMode null.
                bool?[] hdmiPrimary = hdmiPaths.Select(path => IsPrimarySource(path, primary)).ToArray();
                if (hdmiPrimary.Contains(false))
                {
                    hdmiMode = "extended";
                }
                else if (hdmiPrimary.All(value => value == true))
                {
                    hdmiMode = "primary";
                }
            }
        }
        // Also reports the OS version, the entry assembly's version (null when either is missing),
        // and the number of active paths.
        return new(manufacturer, model, Environment.OSVersion.Version.ToString(), Assembly.GetEntryAssembly()?.GetName().Version?.ToString(), vmware, paths?.Length, hdmiMode, installation, presented);
    }

    /// <summary>
    /// Returns all three values as null when the BIOS key cannot be read.
    /// </summary>
    private static (string? Manufacturer, string? Model, bool? Vmware) ReadMachine()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            string? manufacturer = key?.GetValue("SystemManufacturer") as string;
            string? model = key?.GetValue("SystemProductName") as string;
            // The result is null when manufacturer or model is blank. Otherwise it is true only
            // when WindowsGuestIdentity.Family names the family "vmware", so any other family, or
            // none, gives false.
            bool? vmware = string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model) ? null : WindowsGuestIdentity.Family(manufacturer, model, key?.GetValue("BaseBoardManufacturer") as string, key?.GetValue("BaseBoardProduct") as string) == "vmware";
            return (manufacturer, model, vmware);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }
        return (null, null, null);
    }

    /// <summary>
    /// Each signal is null when its check is off or its query failed, so callers can tell "not
    /// measured" apart from false.
    /// </summary>
    internal static WindowsPlaybackSignals Read(WindowsPlaybackRules rules)
    {
        // A check counts as active unless rules.Action resolves it to "off"; "enforce" is passed
        // as the default action.
        bool Check(string check, bool legacy = false) => rules.Action(check, legacy, "enforce") != "off";
        // The display configuration is queried only if at least one display-related check is
        // active.
        DisplayPath[]? paths = Check("multiple-displays", rules.OneDisplay) || Check("virtual-display", rules.VirtualDisplay) || Check("mirrored-display", rules.MirroredDisplay) || Check("wireless-display", false) || Check("hdmi-output", false) || Check("secondary-hdmi-output", false) ? ActivePaths() : null;
        uint[]? outputs = paths?.Select(OutputTechnology).ToArray();
        // The result uses three states: -1 means not checked or no match, null means the process
        // scan failed, and 0 or more is the rank of the first-listed blocked app found running.
        int? blocked = rules.BlockedApps.Length == 0 || !Check("blocked-app", true) ? -1 : MatchApps(rules.BlockedApps);
        // Executable rules share the "blocked-app" check. -1 marks them as not checked.
        int? executable = rules.HasExecutableRules && Check("blocked-app", true) ? WindowsExecutableProbe.Match(rules.ExecutableRules) : -1;
        (bool? vm, string? guest) = Check("virtual-machine", rules.VirtualMachine) ? Guest() : (null, null);
        bool? secondaryHdmi = null;
        if (Check("secondary-hdmi-output", false) && paths != null && outputs != null)
        {
            string? primary = Screen.PrimaryScreen?.DeviceName.TrimEnd('\0');
            // Primary status is resolved only for HDMI paths, and only when there is more than one
            // path. Every other target gets null.
            secondaryHdmi = WindowsDisplayTopology.HasSecondaryHdmi(paths.Select((path, index) =>
            {
                bool? isPrimary = outputs[index] != 5 || paths.Length <= 1 ? null : IsPrimarySource(path, primary);
                return new WindowsDisplayTarget(path.SourceAdapter, path.SourceId, outputs[index], isPrimary);
            }).ToArray());
        }
        bool? wireless = outputs == null ? null : outputs.Contains(15u);
        bool? indirect = outputs == null ? null : outputs.Contains(17u);
        // Only one kind may be present for a label. Technology 15 alone gives "wireless", 17 alone
        // gives "virtual", and both or neither give null.
        string? displayKind = wireless == true && indirect == false ? "wireless" : wireless == false && indirect == true ? "virtual" : null;
        bool? hdmi = outputs == null ? null : outputs.Contains(5u);
        // A display counts as mirrored when two or more paths share the same source adapter and
        // id. blocked is turned into a bool (rank -1 gives false, null stays null) and into a rank
        // that is non-null only when an app matched. Elevation is queried only when the rules
        // require administrator rights.
        return new WindowsPlaybackSignals(paths?.Length, outputs == null ? null : outputs.Any(technology => technology is 15 or 17), paths == null ? null : paths.GroupBy(path => (path.SourceAdapter, path.SourceId)).Any(group => group.Count() > 1), vm, blocked == null ? null : blocked >= 0, displayKind, blocked is >= 0 ? blocked : null, rules.RequireAdministrator ? IsElevated() : null, wireless, indirect, hdmi, WindowsPlaybackRules.CurrentRulesVersion, executable, guest, secondaryHdmi);
    }

    /// <summary>
    /// Technologies 15 and 17 are kept as the path reports them. Any other value is re-read from
    /// the target's base type, and the path's own value is the fallback when that query fails.
    /// </summary>
    private static uint OutputTechnology(DisplayPath path)
    {
        if (path.Technology is 15 or 17)
        {
            return path.Technology;
        }

        TargetBaseType info = new()
        {
            Type = 6,
            Size = (uint)Marshal.SizeOf<TargetBaseType>(),
            Adapter = path.TargetAdapter,
            Target = path.TargetId,
        };
        return DisplayConfigGetDeviceInfo(ref info) != 0 ? path.Technology : info.Technology;
    }

    /// <summary>
    /// Returns null when the primary screen name is unknown, the native query fails, or the source
    /// has no device name. Otherwise it returns a case-insensitive name comparison.
    /// </summary>
    private static bool? IsPrimarySource(DisplayPath path, string? primary)
    {
        SourceName request = new()
        {
            Type = 1,
            Size = (uint)Marshal.SizeOf<SourceName>(),
            Adapter = path.SourceAdapter,
            Id = path.SourceId,
        };
        return string.IsNullOrEmpty(primary) || DisplayConfigGetDeviceInfo(ref request) != 0 || string.IsNullOrEmpty(request.DeviceName)
            ? null
            : string.Equals(request.DeviceName, primary, StringComparison.OrdinalIgnoreCase);
    }


    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")] private static extern bool WTSQuerySessionInformation(nint server, int session, int information, out nint buffer, out int size);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint buffer);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, int informationClass, out int information, int length, out int returnedLength);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref SourceName source);
    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref TargetBaseType target);
    [DllImport("user32.dll")] private static unsafe extern int QueryDisplayConfig(uint flags, ref uint paths, DisplayPath* pathBuffer, ref uint modes, DisplayMode* modeBuffer, nint topology);

    /// <summary>
    /// Returns "risky" if either system metric is nonzero. Otherwise it reads the first 16-bit
    /// value of the queried session information: zero gives "safe", any other value gives "risky",
    /// and a failed query or a buffer under 2 bytes gives "unknown".
    /// </summary>
    internal static string RemoteSession()
    {
        if (GetSystemMetrics(0x1000) != 0 || GetSystemMetrics(0x2001) != 0)
        {
            return "risky";
        }

        if (!WTSQuerySessionInformation(0, -1, 16, out nint buffer, out int size))
        {
            return "unknown";
        }

        try
        {
            return size < 2 ? "unknown" : Marshal.ReadInt16(buffer) == 0 ? "safe" : "risky";
        }
        finally
        {
            // The buffer is freed only on this path, because a failed query returns before any
            // buffer is used.
            WTSFreeMemory(buffer);
        }
    }

    private static bool? IsElevated()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // Asks for a 4-byte token value. Nonzero means elevated, and a failed call yields
            // null.
            return GetTokenInformation(identity.AccessToken, 20, out int elevated, 4, out _) ? elevated != 0 : null;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ranks come from list order, with the extension stripped from each file name. A duplicate
    /// name keeps the later rank. For example, with ["a.exe", "b"] and both a and b running in this
    /// session, the result is min(1, 0) = 0. Only processes in the current session count.
    /// </summary>
    private static int? MatchApps(string[] selected)
    {
        try
        {
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            Dictionary<string, int> ranks = new(StringComparer.OrdinalIgnoreCase);
            for (int rank = 0; rank < selected.Length; rank++)
            {
                ranks[Path.GetFileNameWithoutExtension(selected[rank])] = rank;
            }

            int? found = null;
            bool failed = false;
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    if (ranks.TryGetValue(process.ProcessName, out int rank) && process.SessionId == current.SessionId)
                    {
                        found = Math.Min(found ?? rank, rank);
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // An access failure on one process is noted but does not stop the scan. It
                    // only matters when nothing matched; then the result is null instead of -1.
                    failed = true;
                }
                catch (InvalidOperationException)
                {
                }
                finally
                {
                    // Each Process object from GetProcesses is disposed, whether or not it
                    // matched.
                    process.Dispose();
                }
            }
            return found ?? (failed ? null : -1);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    private static (bool? Virtual, string? Family) Guest()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            string? manufacturer = key?.GetValue("SystemManufacturer") as string;
            string? model = key?.GetValue("SystemProductName") as string;
            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
            {
                return (null, null);
            }

            string? family = WindowsGuestIdentity.Family(manufacturer, model, key?.GetValue("BaseBoardManufacturer") as string, key?.GetValue("BaseBoardProduct") as string);
            // Virtual is true exactly when WindowsGuestIdentity.Family returns a family name, and
            // false when it returns null.
            return (family != null, family);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        return (null, null);
    }

    /// <summary>
    /// The explicit sizes reserve the full native record for QueryDisplayConfig to write into. Only
    /// the fields this class reads are declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct DisplayMode
    {
        [FieldOffset(0)] public uint Type;
    }

    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct DisplayPath
    {
        [FieldOffset(0)] public long SourceAdapter;
        [FieldOffset(8)] public uint SourceId;
        [FieldOffset(20)] public long TargetAdapter;
        [FieldOffset(28)] public uint TargetId;
        [FieldOffset(36)] public uint Technology;
    }

    /// <summary>
    /// Pack 4 puts Adapter at offset 8 right after the two uint headers. DeviceName is marshaled
    /// inline as a 32-character Unicode buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct SourceName
    {
        public uint Type;
        public uint Size;
        public long Adapter;
        public uint Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
    }

    private struct TargetBaseType
    {
        public uint Type;
        public uint Size;
        public long Adapter;
        public uint Target;
        public uint Technology;
    }

    private static unsafe DisplayPath[]? ActivePaths()
    {
        // The sizes are re-queried on each attempt, since the topology can change between sizing
        // and querying. After three retries, null is returned.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Zero counts, or counts above 128 paths or 512 modes, are treated as failure so the
            // arrays stay bounded.
            bool countFailed = GetDisplayConfigBufferSizes(2, out uint count, out uint modeCount) != 0 || count is > 128 or 0 || modeCount is > 512 or 0;
            if (countFailed)
            {
                return null;
            }

            var paths = new DisplayPath[(int)count];
            var modes = new DisplayMode[(int)modeCount];
            // Both arrays are pinned so the native call writes straight into them.
            fixed (DisplayPath* pathPointer = paths)
            fixed (DisplayMode* modePointer = modes)
            {
                int status = QueryDisplayConfig(2, ref count, pathPointer, ref modeCount, modePointer, 0);
                // Status 122 starts another attempt with fresh sizes. Any other nonzero status
                // gives null.
                if (status == 122)
                {
                    continue;
                }
                // The returned count can be smaller than the allocated one, so the array is sliced
                // down to the paths actually filled.
                return status != 0 || count == 0 ? null : paths[..(int)count];
            }
        }
        return null;
    }
}

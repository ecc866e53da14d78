/*
 * Defines the Windows playback rule set, checks that it is well formed, and resolves which action
 * (off, observe or enforce) applies to each check. Each explicit entry in Actions overrides the
 * legacy flags and mode, and Action is the shared resolver that Enforces, the version checks and
 * ForViewer all build on. ForViewer produces a trimmed copy whose resolved actions match the
 * original's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MisaVex.ProtectedContent.Core {
    /// <summary>
    /// The optional members are left out of serialized JSON while they hold their default or null,
    /// so a rule set using none of them keeps the shape of the older records.
    /// </summary>
    public sealed record WindowsPlaybackRules(
        string Level,
        bool RemoteDesktop,
        bool VirtualDisplay,
        bool MirroredDisplay,
        bool OneDisplay,
        bool VirtualMachine,
        string[] BlockedApps,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        bool RequireAdministrator = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        bool ManagedBlacklist = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        Dictionary<string, string>? Actions = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string[]? DisabledApps = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        WindowsExecutableRule[]? ExecutableRules = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        bool BlockRecognizedVirtualMachines = false) {
        /// <summary>
        /// One budget shared by blocked apps, disabled apps and executable rules together.
        /// </summary>
        public const int MaximumCustomApps = 24;
        public const int MaximumManagedApps = 256;
        public const int CurrentRulesVersion = 2;

        [JsonIgnore]
        public bool HasExecutableRules => ExecutableRules?.Any(rule => rule.Enabled) == true;

        public bool Valid(bool effective = false) {
            // A null Actions passes. A non-null Actions fails if any entry has an unknown check
            // name or a value other than off, observe or enforce.
            if (Level is not ("low" or "medium" or "strict") || BlockedApps is null || Actions?.All(pair =>
                pair.Key is "debugger" or "remote-desktop" or "virtual-display" or "virtual-machine"
                    or "wireless-display" or "mirrored-display" or "hdmi-output" or "blocked-app"
                    or "secondary-hdmi-output" or "multiple-displays" && pair.Value is "off" or "observe" or "enforce") == false)
                return false;
            var configured = BlockedApps.Concat(DisabledApps ?? []).ToArray();
            // For example, 20 blocked, 3 disabled and 2 rules make 25, which fails against 24
            // unless the check is effective and ManagedBlacklist raises the limit to 280.
            return configured.Length + (ExecutableRules?.Length ?? 0) <= MaximumCustomApps + (effective && ManagedBlacklist ? MaximumManagedApps : 0)
                && configured.All(name => name is { Length: > 0 and <= 64 }
                    && Regex.IsMatch(name, @"\A[a-z0-9][a-z0-9 _.-]*\.exe\z", RegexOptions.CultureInvariant))
                && configured.Distinct(StringComparer.Ordinal).Count() == configured.Length
                && (
                    ExecutableRules is null
                    || (ExecutableRules.All(rule => rule?.Valid() ?? false)
                        && (effective || !ExecutableRules
                            .Where((rule, index) => ExecutableRules.Take(index).Any(rule.SameIdentity))
                            .Any()))
                );
        }

        public string Action(string check, bool legacyEnabled, string legacyMode) {
            // A missing entry falls back to the legacy mode when the legacy flag is set, otherwise
            // to off.
            var result = Actions?.GetValueOrDefault(check) ?? (legacyEnabled ? legacyMode : "off");
            // Virtual machine enforcement needs all three: BlockRecognizedVirtualMachines, the
            // enforce mode and an explicit enforce entry. For example, mode enforce with no entry
            // resolves to observe.
            return check == "virtual-machine" && result == "enforce"
                && (!BlockRecognizedVirtualMachines || legacyMode != "enforce" || Actions?.GetValueOrDefault(check) != "enforce")
                    ? "observe" : result;
        }

        public bool Enforces(string legacyMode)
            => legacyMode == "enforce"
                || (Actions is not null && Actions.Any(pair => pair.Key != "virtual-machine" && pair.Value == "enforce"));

        public bool RequiresExecutableSupport(string mode)
            => Action("blocked-app", true, mode) == "enforce"
                && ExecutableRules?.Any(rule => rule.Enabled && rule.MatchKind != "metadata") == true;

        public bool RequiresVersionTwo(string mode)
            => RequiresExecutableSupport(mode) || Action("virtual-machine", VirtualMachine, mode) == "enforce";

        /// <summary>
        /// With VirtualMachine cleared, a virtual machine check with no explicit entry would
        /// resolve to off. An observe result is therefore written into the copied Actions to keep
        /// it.
        /// </summary>
        public WindowsPlaybackRules ForViewer(string mode) => this with {
            DisabledApps = null,
            ExecutableRules = ExecutableRules?.Where(rule => rule.Enabled).ToArray() is { Length: > 0 } rules ? rules : null,
            VirtualMachine = false,
            Actions = Action("virtual-machine", VirtualMachine, mode) != "observe"
                ? Actions
                : new Dictionary<string, string>(Actions ?? LegacyActions(mode)) { ["virtual-machine"] = "observe" }
        };

        /// <summary>
        /// Used only when Actions is null. It seeds the debugger entry at the mode and the remote
        /// desktop entry according to its flag.
        /// </summary>
        private Dictionary<string, string> LegacyActions(string mode)
            => new() {
                ["remote-desktop"] = RemoteDesktop ? mode : "off",
                ["debugger"] = mode
            };
    }
}

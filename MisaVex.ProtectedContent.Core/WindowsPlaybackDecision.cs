/*
 * Decides, from a Windows playback policy and the evidence collected on the machine, whether
 * playback is allowed, only reported as "would-block", or blocked, together with a reason string.
 * Evaluate is the entry point. When the rules carry no per-check actions, no executable rules and
 * no virtual-machine rule, it falls back to the fixed-order checks in Reason and ReportReason.
 * Otherwise it runs each check through a local helper that sorts its outcome into blocked,
 * observed or unavailable slots, where the first value written to a slot wins. MatchedExecutable
 * resolves the collector's matched-app index against the policy's executable list.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace MisaVex.ProtectedContent.Core;

/// <summary>
/// Observations reported by the Windows collector. A null boolean means the check could not be
/// made. When serialized, the optional trailing members are omitted if null, and RulesVersion is
/// omitted if 0.
/// </summary>
public sealed record WindowsPlaybackSignals(
    int? Displays,
    bool? VirtualDisplay,
    bool? MirroredDisplay,
    bool? VirtualMachine,
    bool? BlockedApp,
    string? DisplayKind = null,
    int? MatchedAppIndex = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Administrator = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Wireless = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Indirect = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Hdmi = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int RulesVersion = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MatchedExecutableIndex = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? VirtualMachineFamily = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? SecondaryHdmi = null
);

/// <summary>
/// Outcome is "allowed", "would-block" or "blocked". Reason names the check that decided the
/// outcome, or "clear".
/// </summary>
public sealed record WindowsPlaybackDecisionResult(
    string Outcome,
    string Reason
);

public static class WindowsPlaybackDecision
{
    /// <summary>
    /// Call order below sets priority, because each slot keeps only its first value. A debugger
    /// finding therefore outranks a display finding, and any blocked value outranks every observed
    /// one.
    /// </summary>
    public static WindowsPlaybackDecisionResult Evaluate(
        PlaybackSafetyEvidence evidence,
        WindowsPlaybackRules rules,
        string mode
    )
    {
        // Legacy path. The outcome comes from Reason, but the reported text comes from
        // ReportReason, which also distinguishes unknown from risky results.
        var hasActions = rules.Actions is not null;
        if (!hasActions && !rules.HasExecutableRules && !rules.VirtualMachine)
        {
            var legacy = Reason(evidence, rules);
            return new WindowsPlaybackDecisionResult(
                legacy is null
                    ? "allowed"
                    : mode == "observe" ? "would-block" : "blocked",
                ReportReason(evidence, rules)
            );
        }
        // A null display count passes, because the range pattern does not match null. Counts of 0
        // or 129 throw.
        if (
            !rules.Valid(true)
            || evidence.Windows?.Displays is < 1 or > 128
        )
            throw new InvalidDataException(
                "Invalid Windows policy or observations."
            );
        // Missing signals, or a collector with RulesVersion 0, cannot be judged against these
        // rules, so the player is told to update.
        var signals = evidence.Windows;
        if (signals is null || signals.RulesVersion < 1)
            return new WindowsPlaybackDecisionResult(
                rules.Enforces(mode) ? "blocked" : "would-block",
                "update-player"
            );
        // A version-1 collector is blocked outright, even in observe mode, when the rules require
        // version-2 features for this mode.
        if (signals.RulesVersion < 2 && rules.RequiresVersionTwo(mode))
            return new WindowsPlaybackDecisionResult(
                "blocked",
                "update-player"
            );
        string? blocked = null, observed = null, unavailable = null;
        // Records one check. "off" actions and non-risky results are skipped. monitorOnly caps the
        // action at observe.
        void Add(
            string key,
            bool enabled,
            bool? risky,
            string? reason = null,
            string? unavailableReason = null,
            bool monitorOnly = false
        )
        {
            var action = rules.Action(key, enabled, mode);
            if (action == "off" || risky is false)
                return;
            if (monitorOnly && action == "enforce")
                action = "observe";
            // Outside strict level, an unknown result only notes the first unavailable reason and
            // never blocks. The debugger check is excluded, so an unknown debugger state still
            // counts against playback.
            if (risky is null && rules.Level != "strict" && key != "debugger")
            {
                unavailable ??=
                    unavailableReason ?? "observation-unavailable";
                return;
            }
            // Under strict level, an unknown result is treated like a finding, with
            // unavailableReason or "check-unavailable" as its text.
            var value = risky is null
                ? unavailableReason ?? "check-unavailable"
                : reason ?? key;
            if (action == "enforce")
                blocked ??= value;
            else
                observed ??= value;
        }
        // Maps "unknown" to null and "risky" to true. Any other text, such as "safe", maps to
        // false.
        static bool? State(string value) =>
            value == "unknown" ? null : value == "risky";
        Add(
            "debugger",
            true,
            State(evidence.Debugger),
            unavailableReason: "debugger-unavailable"
        );
        Add(
            "remote-desktop",
            rules.RemoteDesktop,
            State(evidence.RemoteSession)
        );
        // Handled outside Add, so an unknown administrator state is reported as
        // "administrator-unavailable" at every level instead of being set aside as unavailable.
        if (
            rules.RequireAdministrator
            && signals.Administrator is not true
        )
        {
            var unknown = signals.Administrator is null;
            var action = rules.Action("administrator", true, mode);
            if (action == "enforce")
                blocked ??= unknown
                    ? "administrator-unavailable"
                    : "administrator-required";
            else if (action != "off")
                observed ??= unknown
                    ? "administrator-unavailable"
                    : "administrator-required";
        }
        Add(
            "wireless-display",
            false,
            signals.Wireless,
            "wireless-display"
        );
        // When the actions map names either display key, the Indirect signal decides the
        // virtual-display check and its reason becomes "indirect-virtual-display".
        var linkedVirtual = rules.Actions?.ContainsKey(
                "virtual-display"
            ) == true
            || rules.Actions?.ContainsKey("wireless-display") == true;
        // monitorOnly applies when the plain VirtualDisplay signal is false but the display is
        // classed as indirect or virtual. Such a finding can only be observed, not enforced.
        Add(
            "virtual-display",
            rules.VirtualDisplay,
            linkedVirtual ? signals.Indirect : signals.VirtualDisplay,
            linkedVirtual || signals.DisplayKind == "virtual"
                ? "indirect-virtual-display"
                : signals.DisplayKind == "wireless"
                    ? "wireless-display"
                    : "virtual-display",
            monitorOnly: signals.VirtualDisplay == false
                && (linkedVirtual || signals.DisplayKind == "virtual")
        );
        Add("hdmi-output", false, signals.Hdmi, "hdmi-output");
        Add(
            "secondary-hdmi-output",
            false,
            signals.SecondaryHdmi,
            "secondary-hdmi-output"
        );
        Add(
            "mirrored-display",
            rules.MirroredDisplay,
            signals.MirroredDisplay,
            "mirrored-display"
        );
        // Two or more displays are risky. Exactly one is not. A null count is unknown.
        Add(
            "multiple-displays",
            rules.OneDisplay,
            signals.Displays is > 1 ? true
                : signals.Displays is null ? null : false,
            "multiple-displays"
        );
        // Only a confirmed VM with a recognised family can be enforced. For example,
        // VirtualMachine true with family "vmware" gives "virtual-machine-vmware" and may block.
        // The same signal with family "xen" gives "virtual-machine" and is only observed.
        var vmReason = VmReason(signals.VirtualMachineFamily);
        Add(
            "virtual-machine",
            rules.VirtualMachine,
            signals.VirtualMachine,
            vmReason,
            monitorOnly:
                signals.VirtualMachine != true
                || vmReason == "virtual-machine"
        );
        if (rules.BlockedApps.Length > 0)
            Add(
                "blocked-app",
                true,
                signals.BlockedApp,
                "blocked-app"
            );
        // Shares the "blocked-app" key with the list check above. Because slots keep their first
        // value, a list match reported earlier keeps its reason. A "metadata" match is only
        // observed.
        var match = MatchedExecutable(rules, signals);
        if (match is not null)
            Add(
                "blocked-app",
                true,
                true,
                "blocked-app-" + match.MatchKind,
                monitorOnly: match.MatchKind == "metadata"
            );
        else if (
            rules.HasExecutableRules
            && rules.Action("blocked-app", true, mode) != "off"
            && signals.MatchedExecutableIndex is null
        )
            unavailable ??= "app-identity-unavailable";
        // An unavailable reason can appear beside an "allowed" outcome, because unavailable
        // results never block on their own.
        return new WindowsPlaybackDecisionResult(
            blocked is not null ? "blocked"
                : observed is not null ? "would-block"
                    : "allowed",
            blocked ?? observed ?? unavailable ?? "clear"
        );
    }

    /// <summary>
    /// Returns the enabled executable rule at the collector's reported index. It returns null for
    /// collectors older than version 2, a negative or out-of-range index, a missing list, or a
    /// disabled rule.
    /// </summary>
    public static WindowsExecutableRule? MatchedExecutable(
        WindowsPlaybackRules rules,
        WindowsPlaybackSignals signals
    )
    {
        var executable = rules.ExecutableRules;
        return signals is not null
            && signals.RulesVersion >= 2
            && signals.MatchedExecutableIndex is >= 0
            && executable is not null
            && signals.MatchedExecutableIndex < executable.Length
            && executable[signals.MatchedExecutableIndex.Value].Enabled
                ? executable[signals.MatchedExecutableIndex.Value]
                : null;
    }

    /// <summary>
    /// Recognised VM families get their own reason suffix. Any other family, including null, gives
    /// the generic reason.
    /// </summary>
    static string VmReason(string? family) => family is
        "hyper-v" or "vmware" or "virtualbox" or "qemu-kvm" or "parallels"
            ? "virtual-machine-" + family
            : "virtual-machine";

    /// <summary>
    /// Fixed-order checks used by the legacy path. It returns the first matching reason, or null
    /// when nothing applies.
    /// </summary>
    public static string? Reason(
        PlaybackSafetyEvidence evidence,
        WindowsPlaybackRules rules
    )
    {
        if (!rules.Valid(true))
            throw new InvalidDataException(
                "Invalid Windows playback policy."
            );
        // Any value other than "safe" counts against playback, including "unknown".
        if (evidence.Debugger != "safe")
            return "debugger";
        if (rules.RemoteDesktop && evidence.RemoteSession == "risky")
            return "remote-desktop";
        var signals = evidence.Windows;
        if (signals is null)
            return "update-player";
        if (rules.RequireAdministrator && signals.Administrator is not true)
            return signals.Administrator is null
                ? "administrator-unavailable"
                : "administrator-required";
        // The display range is checked only after the debugger, remote-desktop and administrator
        // checks have passed, so an earlier finding is returned without validating the count.
        if (signals.Displays is < 1 or > 128)
            throw new InvalidDataException(
                "Invalid Windows observations."
            );
        if (
            rules.VirtualDisplay && signals.VirtualDisplay == true
        )
            return signals.DisplayKind switch
            {
                "wireless" => "wireless-display",
                "virtual" => "indirect-virtual-display",
                _ => "virtual-display",
            };
        if (rules.MirroredDisplay && signals.MirroredDisplay == true)
            return "mirrored-display";
        if (rules.OneDisplay && signals.Displays > 1)
            return "multiple-displays";
        if (rules.VirtualMachine && signals.VirtualMachine == true)
            return "virtual-machine";
        if (
            rules.BlockedApps.Length > 0
            && signals.BlockedApp == true
        )
            return "blocked-app";
        // At strict level, an enabled check with no observation blocks as "check-unavailable".
        return rules.Level == "strict"
            && HasUnavailableCheck(evidence, rules, signals)
                ? "check-unavailable"
                : null;
    }

    /// <summary>
    /// Refines Reason for reporting. An unknown debugger becomes "debugger-unavailable". When
    /// nothing fails, "observation-unavailable" shows that an enabled check had no data.
    /// </summary>
    public static string ReportReason(
        PlaybackSafetyEvidence evidence,
        WindowsPlaybackRules rules
    )
    {
        var reason = Reason(evidence, rules);
        if (reason == "debugger" && evidence.Debugger == "unknown")
            return "debugger-unavailable";
        if (reason is not null)
            return reason;
        var signals = evidence.Windows;
        return signals is not null
            && HasUnavailableCheck(evidence, rules, signals)
                ? "observation-unavailable"
                : "clear";
    }

    /// <summary>
    /// True when any enabled check has a null or "unknown" observation.
    /// </summary>
    static bool HasUnavailableCheck(
        PlaybackSafetyEvidence evidence,
        WindowsPlaybackRules rules,
        WindowsPlaybackSignals signals
    ) =>
        (rules.RemoteDesktop
            && evidence.RemoteSession == "unknown")
        || (rules.VirtualDisplay && signals.VirtualDisplay is null)
        || (rules.MirroredDisplay && signals.MirroredDisplay is null)
        || (rules.OneDisplay && signals.Displays is null)
        || (rules.VirtualMachine && signals.VirtualMachine is null)
        || (rules.BlockedApps.Length > 0 &&
            signals.BlockedApp is null);
}

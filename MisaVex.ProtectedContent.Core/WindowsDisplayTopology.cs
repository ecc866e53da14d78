/*
 * Decides from the active display targets whether an HDMI output shows something other than the
 * primary source. The answer is true, false, or null when the data cannot settle it.
 */
namespace MisaVex.ProtectedContent.Core;

public readonly record struct WindowsDisplayTarget(
    long SourceAdapter,
    uint SourceId,
    uint Technology,
    bool? PrimarySource);

public static class WindowsDisplayTopology
{
    private const uint HdmiOutputTechnology = 5;

    public static bool? HasSecondaryHdmi(IReadOnlyList<WindowsDisplayTarget> activeTargets)
    {
        if (activeTargets.Count == 0)
        {
            return null;
        }

        // A single active target has nothing to be secondary to.
        if (activeTargets.Count == 1)
        {
            return false;
        }

        var unknown = false;
        foreach (var target in activeTargets)
        {
            if (target.Technology != HdmiOutputTechnology)
            {
                continue;
            }

            // An HDMI target counts as secondary if it is marked non-primary, or if another target
            // shares its adapter and source id. For example, two targets on adapter 7 with source
            // 0 would both be showing one image.
            if (target.PrimarySource == false ||
                activeTargets.Count(other =>
                    other.SourceAdapter == target.SourceAdapter &&
                    other.SourceId == target.SourceId) > 1)
            {
                return true;
            }

            unknown = unknown || !target.PrimarySource.HasValue;
        }

        // Null means at least one HDMI target lacked primary information and none proved
        // secondary.
        return unknown ? null : false;
    }
}

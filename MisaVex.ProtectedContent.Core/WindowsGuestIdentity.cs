/*
 * Maps SMBIOS manufacturer, model and board strings to a hypervisor family name, or null. The
 * checks run in order and the first match wins.
 */
namespace MisaVex.ProtectedContent.Core;

/// <summary>
/// Classifies the guest hypervisor from SMBIOS identity.
/// </summary>
public static class WindowsGuestIdentity
{
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the model "VMware Virtual Platform" matches on its
    /// own, while "VMware, Inc." also needs a model starting with "VMware". For example, QEMU with
    /// "Standard PC (Q35…)" gives "qemu-kvm".
    /// </summary>
    public static string? Family(string? manufacturer, string? model, string? boardManufacturer, string? boardModel) =>
        Equals(manufacturer, "Microsoft Corporation") && Equals(model, "Virtual Machine") ? "hyper-v" :
        Equals(model, "VMware Virtual Platform") || Equals(manufacturer, "VMware, Inc.") && Has(model, "VMware") ? "vmware" :
        Equals(model, "VirtualBox") || Equals(boardModel, "VirtualBox") && (Equals(boardManufacturer, "Oracle Corporation") || Equals(boardManufacturer, "innotek GmbH")) ? "virtualbox" :
        Equals(model, "KVM") || Equals(manufacturer, "QEMU") && Has(model, "Standard PC") || Equals(manufacturer, "Red Hat") && (Has(model, "KVM") || Has(model, "RHEV")) ? "qemu-kvm" :
        Has(model, "Parallels Virtual Platform") || Has(manufacturer, "Parallels") && Has(model, "Parallels ARM") ? "parallels" :
        null;

    internal static bool Equals(string? value, string known) =>
        string.Equals(value?.Trim(), known, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims only leading whitespace and tests for a prefix, whereas Equals trims both ends and
    /// requires the whole value to match.
    /// </summary>
    internal static bool Has(string? value, string known) =>
        value?.TrimStart().StartsWith(known, StringComparison.OrdinalIgnoreCase) == true;
}

/*
 * Removes every saved credential whose target name starts with the profile prefix from the Windows
 * credential store. It enumerates with a wildcard filter and copies each name and type out of the
 * native list. It frees that list before deleting anything, then deletes each saved entry by name
 * and type.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MisaVex.Packager.Shared;

/// <summary>
/// The Packager's saved credential profiles in the Windows credential store.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PackagerCredentialProfileStore
{
    /// <summary>
    /// Every profile is a generic credential whose target name starts with this prefix.
    /// </summary>
    private const string TargetPrefix = "MISAVEX 6.0 Packager/";
    /// <summary>
    /// On enumeration this error means no matching profiles; on deletion it means the entry is
    /// already gone. Neither case throws.
    /// </summary>
    private const int NotFound = 1168;

    public static void DeleteAll()
    {
        if (!CredEnumerate(TargetPrefix + "*", 0, out var count, out var list))
        {
            var error = Marshal.GetLastPInvokeError();
            if (error == NotFound) return;
            throw new Win32Exception(error);
        }
        var targets = new List<(string Name, int Type)>();
        try
        {
            for (var index = 0; index < count; index++)
            {
                // CREDENTIALW starts with Flags and Type (4 bytes each), then the TargetName pointer.
                var credential = Marshal.ReadIntPtr(list, index * IntPtr.Size);
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(credential, 8));
                // The Ordinal check keeps only exact-case prefix matches. The type at offset 4 is
                // stored so each delete names the credential's own type.
                if (name?.StartsWith(TargetPrefix, StringComparison.Ordinal) == true) targets.Add((name, Marshal.ReadInt32(credential, 4)));
            }
        }
        finally
        {
            // The names were already copied into managed strings, so freeing here leaves targets
            // usable.
            CredFree(list);
        }
        // A credential removed by someone else in the meantime fails with NotFound and is skipped.
        foreach (var (name, type) in targets)
            if (!CredDelete(name, type, 0) && Marshal.GetLastPInvokeError() != NotFound)
                throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, int flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}

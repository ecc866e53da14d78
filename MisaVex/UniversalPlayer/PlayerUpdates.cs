/*
 * Keeps the bundled PlayReady renderer MSIX at least as new as the version stamped into this
 * assembly's metadata, installing it for the current user when the installed copy is older or
 * missing. Install attempts report an HRESULT, or null when there is nothing to report.
 * RendererSetupDetails reads a short result file from the update channel's installation directory.
 * Channel configures the shared WindowsAppUpdates instance for this player.
 */
using System.ComponentModel;
using System.Reflection;
using Windows.Management.Deployment;
using MisaVex.UniversalPlayer.Windows;
using MisaVex.WindowsUpdates;

namespace MisaVex.UniversalPlayer;

internal static class PlayerUpdates
{
    private const string RendererPackage = "MisaVex.PlayReadyRenderer.msix";

    internal static string RendererPackagePath => Path.Combine(
        AppContext.BaseDirectory, RendererPackage);

    /// <summary>
    /// Single throws at type initialization if the metadata entry is missing or duplicated.
    /// </summary>
    internal static readonly Version CurrentRenderer =
        Version.Parse(typeof(PlayerUpdates).Assembly.GetCustomAttributes<
            AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "MisavexRendererVersion")
            .Value!);

    internal static async Task<int?> TryInstallVersionedRendererAsync(
        CancellationToken cancellationToken, bool openingTitle = false)
    {
        // With no renderer installed the version is null, this comparison is false, and
        // installation proceeds.
        if (InstalledRendererVersion() >= CurrentRenderer)
        {
            return null;
        }
        var packagePath = RendererPackagePath;
        if (!File.Exists(packagePath))
        {
            return unchecked((int)0x80070002); // ERROR_FILE_NOT_FOUND
        }
        try
        {
            var result = await new PackageManager().AddPackageAsync(
                new Uri(packagePath),
                null,
                openingTitle ?
                    DeploymentOptions.ForceTargetApplicationShutdown :
                    DeploymentOptions.None).AsTask(cancellationToken);
            // Null when deployment reports no extended error, so callers get null both when
            // already current and after a successful install.
            return result.ExtendedErrorCode?.HResult;
        }
        catch (Exception error) when (
            error is System.Runtime.InteropServices.COMException or
                     UnauthorizedAccessException or Win32Exception or
                     InvalidOperationException)
        {
            // Only these failure types are turned into their HRESULT; any other exception
            // propagates.
            return error.HResult;
        }
    }

    internal static string? RendererSetupDetails()
    {
        var outcome = Path.Combine(Channel.InstallationDirectory,
            "renderer-setup-result.txt");
        try
        {
            // Exists is checked before Length, and only files of 1 to 512 bytes are read.
            if (new FileInfo(outcome) is { Exists: true, Length: > 0 and <= 512 })
            {
                return File.ReadAllText(outcome).Trim();
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    internal static Version? InstalledRendererVersion()
    {
        try
        {
            // An empty user id means the current user. Only packages whose status verifies as OK
            // count, and Max of an empty sequence yields null.
            return new PackageManager().FindPackagesForUser("")
                .Where(package => package.Status.VerifyIsOK())
                .Select(package => package.Id)
                .Where(id => id.FamilyName ==
                    WindowsUniversalPlayer.RendererPackageFamily)
                .Select(id => new Version(id.Version.Major,
                    id.Version.Minor, id.Version.Build,
                    id.Version.Revision))
                .Max();
        }
        catch (Exception error) when (
            error is System.Runtime.InteropServices.COMException or
                     UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file list passed here includes the renderer package alongside the assemblies, so the
    /// update channel handles it with them.
    /// </summary>
    internal static readonly WindowsAppUpdates Channel =
        new("https://developer.vendor.example/downloads/windows-player/updates/win-x64.json",
            "misavex-windows-player",
            "MisaVex.UniversalPlayer.exe",
            ".player-updates", "windows-player-install.json",
            "MISAVEX_WINDOWS_PLAYER_INSTALL_ROOT",
            typeof(PlayerUpdates).Assembly.GetName().Version,
            [
                "MisaVex.UniversalPlayer.Windows.dll",
                "MisaVex.ProtectedContent.Core.dll",
                "MisaVex.Packager.Shared.dll",
                RendererPackage
            ],
            null);
}

using System;

namespace MisaVex.Packager.Shared;

/// <summary>
/// Metadata for an imported Pallycon account or console.
/// </summary>
public sealed record PackagerBrowserCredential(
    Guid CredentialId,
    Guid AccountId,
    string DisplayName,
    string EnvironmentName,
    Guid SiteId,
    string Server,
    string AccessKey,
    string KmsToken,
    DateTimeOffset? ExpiresAt,
    bool InstallationRemembered = false);

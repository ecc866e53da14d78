/*
 * Immutable record bundling server, site, key, token and profile name.
 */
namespace MisaVex.Packager.Shared;

/// <summary>
/// Two instances compare equal when all five values match.
/// </summary>
public sealed record ResolvedPackagerCredentials(
    string Server,
    Guid SiteId,
    string AccessKey,
    string KmsToken,
    string ProfileName);

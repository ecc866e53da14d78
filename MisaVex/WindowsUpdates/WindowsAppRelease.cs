namespace MisaVex.WindowsUpdates;

/// <summary>
/// Release record read from JSON.
/// </summary>
internal sealed record WindowsAppRelease(
    int SchemaVersion,
    string Product,
    string Runtime,
    string Version,
    long Bytes,
    string Sha256,
    string InventorySha256,
    // Optional: a missing field means no delta is available.
    WindowsAppDelta[]? Deltas = null);

/// <summary>
/// One delta package; applies only when the installed version and inventory hash match FromVersion
/// and FromInventorySha256.
/// </summary>
internal sealed record WindowsAppDelta(
    string FromVersion,
    string FromInventorySha256,
    long Bytes,
    string Sha256);

namespace MisaVex.ProtectedContent.Core;

/// <summary>
/// Playback error reported by the Windows player together with its receipt.
/// </summary>
public sealed record WindowsPlaybackFailure(
    string Receipt,
    int ErrorCode,
    WindowsReportObservation Observation)
{
    public const string ReceiptHeader = "X-MISAVEX-Playback-Report";
    /// <summary>
    /// HRESULT reported by the player when output protection is not supported.
    /// </summary>
    public const int OutputProtectionNotSupported = unchecked((int)0xC0262500);
}

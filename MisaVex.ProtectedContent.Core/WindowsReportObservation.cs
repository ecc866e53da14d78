/*
 * Holds one immutable, value-compared observation from a Windows device report.
 */
using System;

namespace MisaVex.ProtectedContent.Core;

/// <summary>
/// Nullable fields may be absent; InstallationId and Presented default to null and false when
/// omitted.
/// </summary>
public sealed record WindowsReportObservation(
    string Manufacturer,
    string Model,
    string WindowsVersion,
    string AppVersion,
    bool? Vmware,
    int? ActiveDisplays,
    string HdmiMode,
    Guid? InstallationId = null,
    bool Presented = false);

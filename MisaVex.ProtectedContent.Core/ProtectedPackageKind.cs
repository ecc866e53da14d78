/*
 * Lists the two kinds of protected package: PDF or web.
 */
namespace MisaVex.ProtectedContent.Core;

public enum ProtectedPackageKind
{
    Pdf,
    Web,
}

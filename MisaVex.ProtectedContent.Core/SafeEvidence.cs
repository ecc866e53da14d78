/*
 * Records the state of each checked category observed on a platform at a given time.
 */
namespace MisaVex.ProtectedContent.Core;

public sealed record SafeCheck(string Category, string State);

public sealed record SafeEvidence(string Platform, DateTimeOffset ObservedAt, IReadOnlyList<SafeCheck> Checks);

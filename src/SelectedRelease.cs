/*
 * Bundles a chosen release with its envelope bytes, a freshness flag and an optional notice.
 */
namespace Brarevex.Launcher;

/// <summary>
/// Omitted IsFresh is true; omitted Notice is null.
/// </summary>
public sealed record SelectedRelease(
    Release Release,
    byte[] Envelope,
    bool IsFresh = true,
    string? Notice = null
);

/*
 * Immutable progress report holding a phase name, a percentage and optional detail text.
 */
namespace Dual2Watch.Setup;

public sealed record SetupProgress(
    string Phase,
    int Percent,
    string? Detail = null
);

/*
 * Immutable records for one diagnostic check result, with optional device names, and for a
 * timestamped set of check results.
 */
namespace LordeLio.Core.Diagnostics;

public sealed record DiagnosticItem(
    string Key,
    string Title,
    DiagnosticState State,
    string Detail,
    IReadOnlyList<string>? Devices = null);

public sealed record DiagnosticSnapshot(
    DateTimeOffset CheckedAt,
    bool IsLaptop,
    IReadOnlyList<DiagnosticItem> Items);

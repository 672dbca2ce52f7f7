/*
 * Records for a finished inventory scan and for the completed and total counts reported during
 * one.
 */
namespace LordeLio.Core.Inventory;

public sealed record InventorySnapshot(
    DateTimeOffset CollectedAt,
    TimeSpan Elapsed,
    IReadOnlyList<InventorySection> Sections);

public sealed record InventoryProgress(
    int Completed,
    int Total,
    InventorySection Section);

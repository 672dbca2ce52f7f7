/*
 * Contract for scanning hardware into a snapshot, optionally reporting progress as sections
 * complete.
 */
namespace LordeLio.Core.Inventory;

public interface IHardwareInventoryService
{
    Task<InventorySnapshot> ScanAsync(
        IProgress<InventoryProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

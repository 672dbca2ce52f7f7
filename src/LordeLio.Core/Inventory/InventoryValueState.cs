/*
 * Classifies an inventory value as normal, good, warning or missing.
 */
namespace LordeLio.Core.Inventory;

public enum InventoryValueState
{
    Normal,
    Good,
    Warning,
    Missing
}

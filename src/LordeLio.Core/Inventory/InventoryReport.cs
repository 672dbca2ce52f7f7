/*
 * Records for an inventory report: labeled values with an optional state and raw byte count,
 * grouped into keyed, titled sections.
 */
using System.Collections.Generic;

namespace LordeLio.Core.Inventory;

public sealed record InventoryValue(
    string Label,
    string Value,
    InventoryValueState State = InventoryValueState.Normal,
    long? ByteValue = null);

public sealed record InventorySection(
    string Key,
    string Title,
    IReadOnlyList<InventoryValue> Values,
    string? Message = null,
    bool TimedOut = false);

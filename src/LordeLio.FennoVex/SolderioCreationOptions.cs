/*
 * Records that map snake_case JSON fields to SOLDERIO lot and unit-category options for creating
 * units, and to existing units that matched with the reasons why. SolderioUnitMatch nests its lot,
 * assignment and status records and combines them into one UI label, which it builds again on each
 * read.
 */
using System.Text.Json.Serialization;

namespace LordeLio.FennoVex;

/// <summary>
/// One SOLDERIO Lot option.
/// </summary>
public sealed record SolderioLot(
    [property: JsonPropertyName("lot_id")] int LotId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parent_lot_id")] int? ParentLotId = null,
    [property: JsonPropertyName("allow_duplicate_match_unit_assumption")]
    bool AllowDuplicateMatchUnitAssumption = false
)
{
    /// <summary>
    /// Returning Name means anything that formats a lot through ToString, such as a list control,
    /// shows its name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One SOLDERIO Unit Category value.
/// </summary>
public sealed record SolderioUnitCategory(
    [property: JsonPropertyName("config_value_id")] int ConfigValueId,
    [property: JsonPropertyName("label")] string Label
)
{
    /// <summary>
    /// Returning Label lets a category be shown directly wherever ToString is used.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Option lists available when creating SOLDERIO units.
/// </summary>
public sealed record SolderioCreationOptions(
    [property: JsonPropertyName("lots")] IReadOnlyList<SolderioLot> Lots,
    [property: JsonPropertyName("unit_categories")] IReadOnlyList<SolderioUnitCategory> UnitCategories
);

/// <summary>
/// Existing SOLDERIO unit metadata together with the reasons it matched.
/// </summary>
public sealed record SolderioUnitMatch(
    [property: JsonPropertyName("unit_id")] int UnitId,
    [property: JsonPropertyName("asset_tag")] string? AssetTag,
    [property: JsonPropertyName("unit_serial_number")] string? UnitSerialNumber,
    [property: JsonPropertyName("bios_serial_number")] string? BiosSerialNumber,
    [property: JsonPropertyName("model_summary")] string? ModelSummary,
    [property: JsonPropertyName("match_reasons")] IReadOnlyList<string> MatchReasons,
    [property: JsonPropertyName("lot")] SolderioUnitLot? Lot,
    [property: JsonPropertyName("assignment")] SolderioUnitAssignment? Assignment,
    [property: JsonPropertyName("status")] SolderioUnitStatus? UnitStatus
)
{
    /// <summary>
    /// Single-line description for UI labels.
    /// </summary>
    public string DisplayText
    {
        // The label is rebuilt on every read and nothing is cached.
        get
        {
            // Null, empty or whitespace identifiers are dropped; if all three are missing this
            // part is an empty string and the label keeps both separators around it.
            string identity = string.Join(
                " | ",
                new[]
                {
                    string.IsNullOrWhiteSpace(AssetTag) ? null : $"Asset {AssetTag}",
                    string.IsNullOrWhiteSpace(UnitSerialNumber) ? null : $"Unit serial {UnitSerialNumber}",
                    string.IsNullOrWhiteSpace(BiosSerialNumber) ? null : $"BIOS serial {BiosSerialNumber}"
                }.Where(value => value is not null)!
            );
            // Assignment is never dropped: null gives "Unassigned", and a null Name falls back to
            // Username (an empty Name does not).
            string placement = string.Join(
                " | ",
                new[]
                {
                    Lot is null ? null : $"Lot {Lot.Name}",
                    Assignment is null ? "Unassigned" : $"Assigned to {Assignment.Name ?? Assignment.Username}",
                    UnitStatus is null ? null : $"Status {UnitStatus.Label}"
                }.Where(value => value is not null)!
            );
            // With ModelSummary null, AssetTag "A1", no serials, lot "L", no assignment and no
            // status, this gives "Existing unit | Asset A1 | Lot L | Unassigned".
            return $"{ModelSummary ?? "Existing unit"} | {identity} | {placement}";
        }
    }
}

/// <summary>
/// The lot attached to a matched unit carries only its id and name.
/// </summary>
public sealed record SolderioUnitLot(
    [property: JsonPropertyName("lot_id")] int LotId,
    [property: JsonPropertyName("name")] string Name
);

/// <summary>
/// Name is optional, and DisplayText prefers it over Username when it is present.
/// </summary>
public sealed record SolderioUnitAssignment(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("name")] string? Name
);

/*
 * Records that System.Text.Json binds to the snake_case fields of a unit-resolution response, with
 * each property's JSON name fixed by an attribute. SolderioResolveResponse nests the creation
 * policy, an optional resolved unit and two optional match lists. Its derived AllMatches flattens
 * these into one list, so callers can read a single collection whichever shape the payload takes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LordeLio.FennoVex;

/// <summary>
/// Binds one status option, with its parked and archived flags as separate booleans, so a payload
/// may set both at once.
/// </summary>
public sealed record SolderioUnitStatus(
    [property: JsonPropertyName("config_value_id")] int ConfigValueId,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("is_parked")] bool IsParked,
    [property: JsonPropertyName("is_archived")] bool IsArchived);

/// <summary>
/// The response holds this policy as nullable, so a payload without creation_policy leaves
/// CreationPolicy null rather than giving a default policy; callers must check it before reading
/// CreationAllowed.
/// </summary>
public sealed record SolderioCreationPolicy(
    [property: JsonPropertyName("evaluated")] bool Evaluated,
    [property: JsonPropertyName("creation_allowed")] bool CreationAllowed,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("duplicate_match_creation_allowed")] bool DuplicateMatchCreationAllowed,
    [property: JsonPropertyName("duplicate_creation_requires_confirmation")] bool DuplicateCreationRequiresConfirmation);

/// <summary>
/// MatchCount is read from the JSON and is not computed from the lists, so it can differ from
/// AllMatches.Count. Nullable members stay null when their keys are absent.
/// </summary>
public sealed record SolderioResolveResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("match_mode")] string MatchMode,
    [property: JsonPropertyName("match_count")] int MatchCount,
    [property: JsonPropertyName("requires_user_review")] bool RequiresUserReview,
    [property: JsonPropertyName("matches")] IReadOnlyList<SolderioUnitMatch>? Matches,
    [property: JsonPropertyName("candidates")] IReadOnlyList<SolderioUnitMatch>? Candidates,
    [property: JsonPropertyName("creation_policy")] SolderioCreationPolicy? CreationPolicy,
    [property: JsonPropertyName("unit")] SolderioResolvedUnit? Unit,
    [property: JsonPropertyName("preflight")] SolderioPreflight? Preflight)
{
    /// <summary>
    /// Never null. Non-empty Matches win, then non-empty Candidates, then the single Unit wrapped
    /// as one match, else an empty list. An empty Matches list falls through to Candidates.
    /// JsonIgnore keeps this derived view out of the JSON. The wrapped lot and assignment reuse
    /// their ids as text, so lot_id 42 becomes "42".
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<SolderioUnitMatch> AllMatches =>
        Matches is { Count: > 0 } ? Matches :
        Candidates is { Count: > 0 } ? Candidates :
        Unit is null ? [] :
        [
            new SolderioUnitMatch(
                Unit.UnitId,
                Unit.AssetTag,
                Unit.UnitSerialNumber,
                Unit.BiosSerialNumber,
                "Existing unit",
                Array.Empty<string>(),
                Unit.LotId is { } lotId ? new SolderioUnitLot(lotId, lotId.ToString()) : null,
                Unit.AssignedToUserId is { } userId ? new SolderioUnitAssignment(userId, userId.ToString(), null) : null,
                null)
        ];
}

/// <summary>
/// Only UnitId is required. When AllMatches falls back to this unit, SystemUuid is dropped, and a
/// lot or assignment object is built only when its id is present.
/// </summary>
public sealed record SolderioResolvedUnit(
    [property: JsonPropertyName("unit_id")] int UnitId,
    [property: JsonPropertyName("asset_tag")] string? AssetTag,
    [property: JsonPropertyName("unit_serial_number")] string? UnitSerialNumber,
    [property: JsonPropertyName("bios_serial_number")] string? BiosSerialNumber,
    [property: JsonPropertyName("system_uuid")] string? SystemUuid,
    [property: JsonPropertyName("lot_id")] int? LotId,
    [property: JsonPropertyName("assigned_to_user_id")] int? AssignedToUserId);

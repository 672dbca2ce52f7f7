/*
 * Defines immutable records that System.Text.Json maps to snake_case JSON names through
 * JsonPropertyName attributes. The action response nests the preflight record. Lists and
 * open-ended parts are kept as raw JsonElement values, so their inner shape is not fixed by these
 * types.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeLio.FennoVex;

/// <summary>
/// Blockers, warnings and catalog issues stay untyped JSON elements, so callers must read each
/// element's structure themselves.
/// </summary>
public sealed record SolderioPreflight(
    [property: JsonPropertyName("can_proceed")] bool CanProceed,
    [property: JsonPropertyName("blockers")] IReadOnlyList<JsonElement> Blockers,
    [property: JsonPropertyName("warnings")] IReadOnlyList<JsonElement> Warnings,
    [property: JsonPropertyName("catalog_issues")] IReadOnlyList<JsonElement> CatalogIssues,
    [property: JsonPropertyName("unit_action")] JsonElement UnitAction,
    [property: JsonPropertyName("restoration")] JsonElement Restoration);

public sealed record SolderioCatalogRequestResponse(
    [property: JsonPropertyName("request_id")] int RequestId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("next_action")] string NextAction,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// Carries the same request fields as the catalog response, plus can_commit and consumed flags.
/// </summary>
public sealed record SolderioIntentionalDuplicateResponse(
    [property: JsonPropertyName("request_id")] int RequestId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("can_commit")] bool CanCommit,
    [property: JsonPropertyName("consumed")] bool Consumed,
    [property: JsonPropertyName("next_action")] string NextAction,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// The preflight object is deserialized through its own record's attribute mappings.
/// </summary>
public sealed record SolderioActionResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("unit_id")] int UnitId,
    [property: JsonPropertyName("preflight")] SolderioPreflight Preflight);

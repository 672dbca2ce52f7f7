/*
 * Records that carry data to and from the Solderio service. Login, tool-configuration and
 * commit-response records bind to snake_case JSON names through JsonPropertyName, while the
 * resolve request and commit context have no such attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeLio.FennoVex;

/// <summary>
/// Tool is optional and stays null when the login JSON has no "tool" member.
/// </summary>
public sealed record SolderioLoginResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("user")] SolderioUser User,
    [property: JsonPropertyName("tool")] SolderioToolIdentity? Tool = null);

public sealed record SolderioToolIdentity([property: JsonPropertyName("source")] string Source);

/// <summary>
/// Categories are kept as raw JsonElement values, so their inner shape is not checked when the
/// configuration is deserialized.
/// </summary>
public sealed record SolderioToolConfiguration(
    [property: JsonPropertyName("contract_version")] int ContractVersion,
    [property: JsonPropertyName("configuration_version")] string ConfigurationVersion,
    [property: JsonPropertyName("categories")] IReadOnlyList<JsonElement> Categories);

/// <summary>
/// Without attributes, wire names follow the serializer options' naming policy, and
/// CanonicalPayload, typed as object, is serialized by its runtime type.
/// </summary>
public sealed record SolderioResolveRequest(
    int? UnitId,
    int LotId,
    int? UnitCategoryConfigValueId,
    string? AssetTag,
    string? UnitSerialNumber,
    string? BiosSerialNumber,
    string? SystemUuid,
    object? CanonicalPayload,
    bool ConfirmDuplicateMatchCreation = false,
    int? IntentionalDuplicateRequestId = null);

/// <summary>
/// Mirrors the resolve request's identifiers but carries a Label instead of a payload, and
/// duplicate confirmation has no default.
/// </summary>
public sealed record SolderioCommitContext(
    int? UnitId,
    int LotId,
    int? UnitCategoryConfigValueId,
    string? AssetTag,
    string? UnitSerialNumber,
    string? BiosSerialNumber,
    string? SystemUuid,
    bool ConfirmDuplicateMatchCreation,
    string? Label,
    int? IntentionalDuplicateRequestId = null);

/// <summary>
/// What units/commit answers: the unit created or updated, and the submission it came from.
/// </summary>
public sealed record SolderioCommitResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("unit_id")] int UnitId,
    [property: JsonPropertyName("submission_id")] string SubmissionId);

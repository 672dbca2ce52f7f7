using System.Collections.Generic;

namespace LordeLio.GoogleSheets;

/// <summary>
/// Response from list-projects endpoint.
/// </summary>
public sealed record ProjectListResult(
    bool Ok,
    string? EmpId,
    string? EmployeeName,
    string? TargetSpreadsheetId,
    IReadOnlyList<string>? Projects,
    string? Error);

/// <summary>
/// Response from check-duplicate endpoint.
/// </summary>
public sealed record DuplicateResult(
    bool Ok,
    bool Duplicate,
    string? SheetName,
    int? RowNumber,
    string? EmployeeName,
    IReadOnlyList<string>? Matches,
    string? Error);

/// <summary>
/// Response from `enqueue-upload` endpoint.
/// </summary>
public sealed record UploadResult(
    bool Ok,
    bool Duplicate,
    string? SheetName,
    int? RowNumber,
    string? DuplicateAction,
    string? EmployeeName,
    bool Busy,
    bool Retryable,
    int RetryAfterMs,
    string? Error);

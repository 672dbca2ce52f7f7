namespace LordeLio.FennoVex;

/// <summary>
/// A refused or unreadable LorroRex call. StatusCode is the HTTP status (401 for a local sign-in
/// refusal, 200 for a readable but rejected answer); Retryable and RetryAfterMs tell CommitAsync
/// whether and when to try again.
/// </summary>
public sealed class FennoVexException(
    int statusCode,
    string? code,
    string message,
    bool retryable = false,
    int? retryAfterMs = null) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string? Code { get; } = code;
    public bool Retryable { get; } = retryable;
    public int? RetryAfterMs { get; } = retryAfterMs;
}

namespace JalnoVex;

/// <summary>
/// The body of api/v1/auth/logout: empty, since the bearer token names the session to end.
/// </summary>
internal sealed record LogoutRequest;

/*
 * Talks to an HTTP gateway: it checks health, signs in with a password or six-digit PIN, fetches
 * unit creation options and signs out. LoginAsync stores the parsed response in Session. Every
 * authenticated call then goes through SendAuthenticatedAsync, which needs an unexpired session
 * and attaches its access token as a bearer header. Failed responses become
 * InvalidOperationException, with a message built by ApiError. One HttpClient serves the whole
 * instance and is released by Dispose.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LordeLio.FennoVex;

namespace JalnoVex;

internal sealed class GatewayClient : IDisposable
{
    /// <summary>
    /// LORDELIO_GATEWAY_URL, when set, points the client at another gateway (such as the stand-in).
    /// </summary>
    private static readonly Uri Root = new(Environment.GetEnvironmentVariable("LORDELIO_GATEWAY_URL") ?? "https://gateway.example/");
    /// <summary>
    /// Web defaults expect camelCase names; case-insensitive matching also accepts other casings in
    /// response bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient http = new()
    {
        BaseAddress = Root,
        Timeout = TimeSpan.FromSeconds(35)
    };

    public SolderioLoginResponse? Session { get; private set; }
    /// <summary>
    /// A session past ExpiresAt counts as signed out even though Session is still set, so
    /// authenticated calls throw until LoginAsync succeeds again.
    /// </summary>
    public bool IsSignedIn => Session is not null && Session.ExpiresAt > DateTimeOffset.UtcNow;
    public string? BearerToken => Session?.AccessToken;

    public async Task<bool> IsReachableAsync()
    {
        using var response = await http.GetAsync("health");
        if (!response.IsSuccessStatusCode) return false;
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        // Returns true only for a success status whose JSON body has "ok" set to true. Network
        // errors are not caught and surface as exceptions rather than false.
        return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
    }

    public async Task<SolderioLoginResponse> LoginAsync(string identifier, string credential, bool usePin)
    {
        if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(credential))
            throw new ArgumentException("Enter a LorroRex user and credential.");
        // In PIN mode "012345" passes, but "12345" or "12a456" throw before any request is sent.
        if (usePin && (credential.Length != 6 || !credential.All(char.IsAsciiDigit)))
            throw new ArgumentException("PIN must contain exactly six digits.");

        // The credential goes under the "pin" or "password" key. The identifier is trimmed, but
        // the credential is sent exactly as typed.
        var request = new Dictionary<string, string>
        {
            ["identifier"] = identifier.Trim(),
            [usePin ? "pin" : "password"] = credential
        };
        using var response = await http.PostAsJsonAsync("api/v1/auth/login", request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ApiError(body, (int)response.StatusCode));

        var session = JsonSerializer.Deserialize<SolderioLoginResponse>(body, Json)
            ?? throw new InvalidOperationException("Unreadable gateway login response.");
        // A missing or blank Tool.Source is accepted. Any value other than the two listed names,
        // compared ignoring case, rejects the login.
        var source = session.Tool?.Source;
        if (!string.IsNullOrWhiteSpace(source)
            && !source.Equals("lordelio", StringComparison.OrdinalIgnoreCase)
            && !source.Equals("lordelio-mac-bridge", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Unexpected tool identity returned by gateway.");
        }
        // Session is replaced only after every check passes, so a rejected login leaves the
        // previous session in place.
        Session = session;
        return session;
    }

    public async Task<SolderioCreationOptions> GetOptionsAsync()
    {
        using var response = await GetAuthenticatedAsync("api/v1/units/creation-options");
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ApiError(body, (int)response.StatusCode));
        return JsonSerializer.Deserialize<SolderioCreationOptions>(body, Json)
            ?? throw new InvalidOperationException("Unreadable LorroRex options.");
    }

    public async Task LogoutAsync()
    {
        if (IsSignedIn)
        {
            // Logout errors are swallowed so the local session is always cleared below.
            try { using var _ = await PostAuthenticatedAsync("api/v1/auth/logout", new LogoutRequest()); }
            catch { }
        }
        Session = null;
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it.
    /// </summary>
    public Task<HttpResponseMessage> GetAuthenticatedAsync(string path)
        => SendAuthenticatedAsync(new HttpRequestMessage(HttpMethod.Get, path));

    public Task<HttpResponseMessage> PostAuthenticatedAsync(string path, object payload)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(payload) };
        return SendAuthenticatedAsync(request);
    }

    private Task<HttpResponseMessage> SendAuthenticatedAsync(HttpRequestMessage request)
    {
        if (!IsSignedIn)
            throw new InvalidOperationException("Sign in before accessing LorroRex.");
        // The token is read when the request is sent, so a new login applies to all later
        // requests.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
        return http.SendAsync(request);
    }

    /// <summary>
    /// For a 401 response with body {"error":{"message":"Bad PIN"}}, this returns "LorroRex HTTP
    /// 401: Bad PIN". A body that is not JSON, has no message, or has a message that is not a
    /// string falls back to "LorroRex returned HTTP 401."
    /// </summary>
    private static string ApiError(string body, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                root = error;
            if (root.TryGetProperty("message", out var message))
                return $"LorroRex HTTP {status}: {message.GetString()}";
        }
        catch { }
        return $"LorroRex returned HTTP {status}.";
    }

    public void Dispose() => http.Dispose();
}

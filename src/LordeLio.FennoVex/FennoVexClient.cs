/*
 * Wraps an HTTP tool API in typed calls that all go through SendAsync. SendAsync adds the tool key
 * header, adds a bearer token from the stored Session on authenticated calls, sends the body as
 * web-style JSON and turns any non-success reply into a FennoVexException. LoginAsync has to
 * succeed first, because authenticated calls fail locally with 401 while IsSignedIn is false;
 * LogoutAsync clears Session. Session and ToolConfiguration are the only state kept between calls.
 * Resolve, duplicate and action bodies are built as dictionaries so that blank fields are left
 * out, and CommitAsync retries transient failures.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LordeLio.FennoVex;

/// <summary>Typed client for the LorroRex tool API.</summary>
public sealed class FennoVexClient : IDisposable
{
    public static readonly Uri ProductionBaseUri = new("https://lorrorex.example/api/v1/");
    /// <summary>
    /// Web defaults write property names in camelCase and read them case-insensitively; anonymous
    /// bodies use snake_case member names, which camelCase leaves unchanged, and dictionary keys
    /// are not renamed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly string toolKey;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose leaves a client supplied
    /// by the caller open.
    /// </summary>
    private bool ownsClient;

    public FennoVexClient(string toolKey, HttpClient? httpClient = null, Uri? baseUri = null)
    {
        // A whitespace-only key is rejected; otherwise the key is trimmed before it is stored and
        // sent.
        if (string.IsNullOrWhiteSpace(toolKey)) throw new ArgumentException("The LorroRex tool key is missing.", nameof(toolKey));
        this.toolKey = toolKey.Trim();
        http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
        ownsClient = httpClient is null;
        // ??= keeps a base address already set on a supplied client, then tries baseUri, then the
        // production address; relative paths such as auth/login resolve against it, which is why
        // the base ends with a slash.
        http.BaseAddress ??= baseUri ?? ProductionBaseUri;
    }

    public SolderioLoginResponse? Session { get; private set; }
    public SolderioToolConfiguration? ToolConfiguration { get; private set; }
    /// <summary>
    /// Expiry is compared with UTC now on every read, so a stored session that has expired counts
    /// as signed out.
    /// </summary>
    public bool IsSignedIn => Session is not null && Session.ExpiresAt > DateTimeOffset.UtcNow;

    public async Task<SolderioLoginResponse> LoginAsync(string identifier, string credential, bool usePin = false, CancellationToken cancellationToken = default)
    {
        // A PIN must be exactly six characters, each from 0 to 9, so 12345 or 12345a is rejected;
        // passwords are not checked.
        if (usePin && (credential.Length != 6 || credential.Any(character => character is < '0' or > '9')))
            throw new ArgumentException("A PIN must contain exactly six digits.", nameof(credential));

        // A PIN login sends username and pin, otherwise identifier and password; the call is
        // unauthenticated, so it works with no session.
        var response = await SendAsync<SolderioLoginResponse>(HttpMethod.Post, "auth/login", usePin
            ? new { username = identifier.Trim(), pin = credential }
            : new { identifier = identifier.Trim(), password = credential }, false, cancellationToken);
        // A Tool source other than lordelio, compared case-insensitively, fails with 403 before
        // Session is set; a missing or blank source is accepted.
        if (!string.IsNullOrWhiteSpace(response.Tool?.Source)
            && !response.Tool.Source.Equals("lordelio", StringComparison.OrdinalIgnoreCase))
            throw new FennoVexException(403, "WRONG_TOOL_SOURCE", "LorroRex authenticated this build as the wrong Tool source.", false);
        Session = response;
        return response;
    }

    public Task<SolderioUser> GetCurrentUserAsync(CancellationToken cancellationToken = default)
        => SendAsync<SolderioUser>(HttpMethod.Get, "auth/me", null, true, cancellationToken);

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // finally clears the local session even when the server call fails or is cancelled, and
        // any exception still propagates.
        try
        {
            await SendAsync<JsonObject>(HttpMethod.Post, "auth/logout", null, true, cancellationToken);
        }
        finally
        {
            Session = null;
        }
    }

    public Task<SolderioCreationOptions> GetCreationOptionsAsync(CancellationToken cancellationToken = default)
        => SendAsync<SolderioCreationOptions>(HttpMethod.Get, "units/creation-options", null, true, cancellationToken);

    public async Task<SolderioToolConfiguration> RefreshToolConfigurationAsync(CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<SolderioToolConfiguration>(HttpMethod.Get, "tool-configuration", null, true, cancellationToken);
        // Only contract version 1 with a non-blank configuration version is accepted; status 200
        // is passed because the HTTP exchange itself succeeded.
        if (value.ContractVersion != 1 || string.IsNullOrWhiteSpace(value.ConfigurationVersion))
            throw new FennoVexException(200, "INVALID_TOOL_CONFIGURATION", "LorroRex returned an unsupported Tool Configuration.");
        // The cache is replaced only when the version string changes, so a fetch returning the
        // same version gives back the instance already stored.
        if (ToolConfiguration?.ConfigurationVersion != value.ConfigurationVersion) ToolConfiguration = value;
        return ToolConfiguration!;
    }

    public Task<SolderioResolveResponse> ResolveUnitAsync(SolderioResolveRequest request, CancellationToken cancellationToken = default)
        => SendAsync<SolderioResolveResponse>(HttpMethod.Post, "units/resolve", BuildResolveBody(request), true, cancellationToken);

    private static Dictionary<string, object?> BuildResolveBody(SolderioResolveRequest request)
    {
        // Round-trips CanonicalPayload through JSON into a mutable map, or an empty one if the
        // result is null, then strips identity and control keys so that only the values re-added
        // below from the request's own properties reach the server.
        var body = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(request.CanonicalPayload, JsonOptions), JsonOptions) ?? [];
        body.Remove("submission_id");
        body.Remove("unit_id");
        body.Remove("asset_tag");
        body.Remove("unit_serial_number");
        body.Remove("bios_serial_number");
        body.Remove("system_uuid");
        body.Remove("unit_category_config_value_id");
        body.Remove("confirm_duplicate_match_creation");
        body["lot_id"] = request.LotId;

        if (request.UnitId.HasValue) body["unit_id"] = request.UnitId.Value;
        // Once a unit ID is known it takes precedence, and the category ID is sent only when there
        // is no unit ID.
        if (!request.UnitId.HasValue && request.UnitCategoryConfigValueId.HasValue)
            body["unit_category_config_value_id"] = request.UnitCategoryConfigValueId.Value;
        // The asset tag is dropped when an existing unit is targeted, a duplicate match is
        // confirmed or an intentional duplicate request is linked; otherwise it is sent when
        // non-blank.
        AddIfKnown(body, "asset_tag", request.UnitId.HasValue || request.ConfirmDuplicateMatchCreation || request.IntentionalDuplicateRequestId.HasValue ? null : request.AssetTag);
        AddIfKnown(body, "unit_serial_number", request.UnitSerialNumber);
        AddIfKnown(body, "bios_serial_number", request.BiosSerialNumber);
        AddIfKnown(body, "system_uuid", request.SystemUuid);
        if (request.ConfirmDuplicateMatchCreation) body["confirm_duplicate_match_creation"] = true;
        if (request.IntentionalDuplicateRequestId is { } requestId) body["intentional_duplicate_request_id"] = requestId;
        return body;
    }

    public Task<SolderioIntentionalDuplicateResponse> RequestIntentionalDuplicateAsync(
        SolderioResolveRequest request,
        int? matchedUnitId,
        string note,
        CancellationToken cancellationToken = default)
    {
        // Requires a category ID, a positive lot ID, a non-blank UUID and at least one serial; lot
        // 0, or both serials blank, throws before any network call.
        if (request.UnitCategoryConfigValueId is not { } categoryId || request.LotId <= 0
            || string.IsNullOrWhiteSpace(request.SystemUuid)
            || (string.IsNullOrWhiteSpace(request.UnitSerialNumber) && string.IsNullOrWhiteSpace(request.BiosSerialNumber)))
            throw new ArgumentException("Lot, category, serial, and UUID are required for an intentional duplicate request.", nameof(request));
        // The length is measured after trimming, so a short note padded with spaces still fails.
        if (note.Trim().Length < 10) throw new ArgumentException("A technician explanation of at least 10 characters is required.", nameof(note));

        var body = new Dictionary<string, object?>
        {
            ["lot_id"] = request.LotId,
            ["unit_category_config_value_id"] = categoryId,
            ["system_uuid"] = request.SystemUuid.Trim(),
            ["requester_note"] = note.Trim()
        };
        AddIfKnown(body, "unit_serial_number", request.UnitSerialNumber);
        AddIfKnown(body, "bios_serial_number", request.BiosSerialNumber);
        // A matched unit is optional and is sent only when given.
        if (matchedUnitId is { } matchedId) body["matched_unit_id"] = matchedId;
        return SendAsync<SolderioIntentionalDuplicateResponse>(HttpMethod.Post, "units/intentional-duplicate-requests", body, true, cancellationToken);
    }

    public Task<SolderioIntentionalDuplicateResponse> GetIntentionalDuplicateRequestAsync(int requestId, CancellationToken cancellationToken = default)
        => SendAsync<SolderioIntentionalDuplicateResponse>(HttpMethod.Get, $"units/intentional-duplicate-requests/{requestId}", null, true, cancellationToken);

    public Task<SolderioCatalogRequestResponse> RequestModelAsync(int manufacturerId, int categoryId, string model, string note, CancellationToken cancellationToken = default)
        => SendAsync<SolderioCatalogRequestResponse>(HttpMethod.Post, "units/catalog-requests/model",
            new { manufacturer_id = manufacturerId, category_id = categoryId, model = model.Trim(), note }, true, cancellationToken);

    /// <summary>
    /// Processor requests are always filed under category CPU; the name is trimmed and the note is
    /// sent as given.
    /// </summary>
    public Task<SolderioCatalogRequestResponse> RequestProcessorAsync(int unitModelId, string processorName, double speedGhz, string note, CancellationToken cancellationToken = default)
        => SendAsync<SolderioCatalogRequestResponse>(HttpMethod.Post, "units/catalog-requests/processor",
            new { unit_model_id = unitModelId, category = "CPU", value = processorName.Trim(), speed_ghz = speedGhz, note }, true, cancellationToken);

    public Task<SolderioCatalogRequestResponse> GetCatalogRequestAsync(int requestId, CancellationToken cancellationToken = default)
        => SendAsync<SolderioCatalogRequestResponse>(HttpMethod.Get, $"units/catalog-requests/{requestId}", null, true, cancellationToken);

    public Task<SolderioActionResponse> ApplyUnitActionAsync(SolderioResolveRequest request, CancellationToken cancellationToken = default)
    {
        // An action needs a resolved unit ID, and confirm_unit_action is always sent as true.
        var unitId = request.UnitId ?? throw new ArgumentException("A resolved unit ID is required for an explicit unit action.", nameof(request));
        var body = new Dictionary<string, object?>
        {
            ["unit_id"] = unitId,
            ["lot_id"] = request.LotId,
            ["confirm_unit_action"] = true
        };
        AddIfKnown(body, "asset_tag", request.AssetTag);
        AddIfKnown(body, "unit_serial_number", request.UnitSerialNumber);
        AddIfKnown(body, "bios_serial_number", request.BiosSerialNumber);
        AddIfKnown(body, "system_uuid", request.SystemUuid);
        return SendAsync<SolderioActionResponse>(HttpMethod.Post, "units/action", body, true, cancellationToken);
    }

    public async Task<SolderioCommitResponse> CommitAsync(object commit, CancellationToken cancellationToken = default)
    {
        var attempts = 3;
        // Three attempts in total. On the third attempt no catch filter matches, so its exception
        // reaches the caller; 409 is never retried, and neither is a cancellation requested by the
        // caller.
        for (var attempt = 1; ; attempt++)
        {
            try { return await SendAsync<SolderioCommitResponse>(HttpMethod.Post, "units/commit", commit, true, cancellationToken); }
            catch (FennoVexException ex) when (attempt < attempts && (ex.StatusCode >= 500 || ex.Retryable) && ex.StatusCode != 409)
            {
                // A server-given delay wins; otherwise 600 ms doubles per attempt (600, then
                // 1200). Either value is clamped to 250–5000 ms, so a RetryAfterMs of 10000 waits
                // 5000.
                var delay = ex.RetryAfterMs ?? (int)(600 * Math.Pow(2, attempt - 1));
                await Task.Delay(Math.Clamp(delay, 250, 5_000), cancellationToken);
            }
            catch (HttpRequestException) when (attempt < attempts) { await Task.Delay(600 * attempt, cancellationToken); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < attempts) { await Task.Delay(600 * attempt, cancellationToken); }
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool authenticated, CancellationToken cancellationToken)
    {
        // Tracing is decided per call from the base address and path, and covers both request and
        // response.
        var traceTransaction = FennoVexTrace.ShouldTrace(http.BaseAddress, path);
        if (traceTransaction) FennoVexTrace.WriteRequest(method.Method, path, body);

        using var request = new HttpRequestMessage(method, path);
        // The tool key goes on every request, login included; TryAddWithoutValidation skips header
        // format checks.
        request.Headers.TryAddWithoutValidation("x-solderio-tool-key", toolKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (authenticated)
        {
            // Checked before sending, so a missing or expired session fails locally instead of
            // costing a round trip.
            if (!IsSignedIn) throw new FennoVexException(401, "INVALID_API_SESSION", "Sign in to LorroRex before continuing.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session!.AccessToken);
        }
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);

        using var response = await http.SendAsync(request, cancellationToken);
        // The body is read as text once, so the same string serves tracing, error parsing and
        // deserialization.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (traceTransaction) FennoVexTrace.WriteResponse((int)response.StatusCode, path, text);
        if (!response.IsSuccessStatusCode)
        {
            var error = ParseError(text);
            // A retry delay in the error body takes precedence over the Retry-After header.
            var retryAfterMs = error.RetryAfterMs ?? RetryAfter(response);
            // The error counts as retryable if the body says so, or if the status is 429 or 503.
            throw new FennoVexException((int)response.StatusCode, error.Code, error.Message ?? $"LorroRex returned HTTP {(int)response.StatusCode}.", error.Retryable || response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable, retryAfterMs);
        }

        // A JSON null body becomes INVALID_RESPONSE; malformed JSON makes the serializer throw
        // JsonException.
        return JsonSerializer.Deserialize<T>(text, JsonOptions) ?? throw new FennoVexException((int)response.StatusCode, "INVALID_RESPONSE", "LorroRex returned an unreadable response.");
    }

    private static (string? Code, string? Message, bool Retryable, int? RetryAfterMs) ParseError(string text)
    {
        // Any parse failure, such as a non-JSON body or a field of the wrong type making GetValue
        // throw, yields all-empty values, so the caller falls back to a generic HTTP message.
        try
        {
            var root = JsonNode.Parse(text);
            // Error fields come from a nested error object when there is one, else from the root
            // object itself.
            var error = root?["error"] as JsonObject ?? root as JsonObject;
            // Preflight blockers are looked up under root.details first, then error.details; each
            // contributes its message, else its code, or its text if it is not an object, and
            // blank entries are dropped.
            var blockers = (root?["details"]?["preflight"]?["blockers"] as JsonArray
                ?? error?["details"]?["preflight"]?["blockers"] as JsonArray)
                ?.Select(item => item is JsonObject blocker
                    ? blocker["message"]?.ToString() ?? blocker["code"]?.ToString()
                    : item?.ToString())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray() ?? [];
            var userMessage = error?["user_message"]?.ToString();
            var message = userMessage
                ?? error?["message"]?.ToString()
                ?? root?["message"]?.ToString();
            // With blockers present, the message becomes user_message (if any) followed by the
            // blockers, joined by spaces: Cannot commit. with [{message: No lot}, {code: X1}]
            // gives Cannot commit. No lot X1, and any plain message is discarded.
            if (blockers.Length != 0)
            {
                message = string.Join(" ", new[] { userMessage }
                    .Where(value => value is not null)
                    .Concat(blockers)!);
            }
            return (
                error?["code"]?.GetValue<string>(),
                message,
                error?["retryable"]?.GetValue<bool>() ?? root?["retryable"]?.GetValue<bool>() ?? false,
                error?["retryAfterMs"]?.GetValue<int>() ?? root?["retryAfterMs"]?.GetValue<int>());
        }
        catch { return (null, null, false, null); }
    }

    /// <summary>
    /// Only the delta form of Retry-After is used, so a date form gives null; the value is clamped
    /// into int range.
    /// </summary>
    private static int? RetryAfter(HttpResponseMessage response)
        => response.Headers.RetryAfter?.Delta is { } delta ? (int)Math.Clamp(delta.TotalMilliseconds, 0, int.MaxValue) : null;

    private static void AddIfKnown(Dictionary<string, object?> body, string name, string? value)
    {
        // Blank values are skipped, others are trimmed, and an existing key is overwritten.
        if (!string.IsNullOrWhiteSpace(value)) body[name] = value.Trim();
    }

    public void Dispose()
    {
        if (ownsClient) http.Dispose();
    }
}

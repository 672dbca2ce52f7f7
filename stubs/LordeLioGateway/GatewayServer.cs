// Part of the gateway / LorroRex / Sheets-broker stand-in (see Program.cs): its routes and rules.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LordeLioGateway;

public static class GatewayServer
{
    /// <summary>
    /// Builds the stand-in. The setting ToolKey is the LorroRex tool key that a client which sends
    /// x-solderio-tool-key must send; without it every sent key is refused.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new Store(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject());
        var toolKey = app.Configuration["ToolKey"];

        app.MapGet("/health", () => Results.Json(new { ok = true }));
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            // The gateway holds the key and sends none; a client that sends one must send this one.
            var sent = context.HttpContext.Request.Headers["x-solderio-tool-key"];
            return sent.Count > 0 && sent.ToString() != toolKey
                ? Store.Error(401, "INVALID_TOOL_KEY", "The LorroRex tool key is not valid.")
                : await next(context);
        });
        api.MapPost("/auth/login", (JsonObject body) => store.Login(body));

        var signedIn = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var token = context.HttpContext.Request.Headers.Authorization.ToString();
            var user = store.UserFor(token);
            if (user is null) return Store.Error(401, "INVALID_API_SESSION", "Sign in to LorroRex before continuing.");
            context.HttpContext.Items["token"] = token;
            context.HttpContext.Items["user"] = user;
            return await next(context);
        });
        signedIn.MapGet("/auth/me", (HttpContext http) => Results.Json(http.Items["user"]));
        signedIn.MapPost("/auth/logout", (HttpContext http) => store.Logout((string)http.Items["token"]!));
        signedIn.MapGet("/units/creation-options", () => store.CreationOptions());
        signedIn.MapGet("/tool-configuration", () => store.ToolConfiguration());
        signedIn.MapPost("/units/resolve", (JsonObject body) => store.Resolve(body));
        signedIn.MapPost("/units/commit", (JsonObject body) => store.Commit(body));
        signedIn.MapPost("/units/action", (JsonObject body) => store.UnitAction(body));
        signedIn.MapPost("/units/intentional-duplicate-requests", (JsonObject body) => store.RequestDuplicate(body));
        signedIn.MapGet("/units/intentional-duplicate-requests/{id:int}", (int id) => store.Read(store.DuplicateRequests, id));
        signedIn.MapPost("/units/catalog-requests/model", (JsonObject body) => store.RequestCatalog(body, "model"));
        signedIn.MapPost("/units/catalog-requests/processor", (JsonObject body) => store.RequestCatalog(body, "value"));
        signedIn.MapGet("/units/catalog-requests/{id:int}", (int id) => store.Read(store.CatalogRequests, id));
        signedIn.MapPost("/sheets/list-projects", (JsonObject body) => store.ListProjects(body));
        signedIn.MapPost("/sheets/check-duplicate", (JsonObject body) => store.CheckDuplicate(body));
        signedIn.MapPost("/sheets/enqueue-upload", (JsonObject body) => store.Upload(body));
        return app;
    }
}

/// <summary>The stand-in's in-memory state. Every read and change holds one lock.</summary>
internal sealed class Store(JsonObject seed)
{
    private sealed class Unit
    {
        public int UnitId { get; init; }
        public int LotId { get; set; }
        public string? AssetTag { get; set; }
        public string? UnitSerial { get; set; }
        public string? BiosSerial { get; set; }
        public string? SystemUuid { get; set; }
        public string? ModelSummary { get; set; }
    }

    private static readonly string[] SerialColumns = ["Unit Serial Number", "BIOS Serial Number", "Serial No"];
    private readonly object gate = new();
    private readonly Dictionary<string, (JsonObject User, DateTimeOffset ExpiresAt)> sessions = [];
    private readonly List<Unit> units = [];
    private readonly Dictionary<string, JsonObject> commits = [];
    private readonly Dictionary<string, List<JsonObject>> sheets = [];
    private readonly ConcurrentDictionary<string, SemaphoreSlim> writers = new();
    private int nextUnitId = 1001, nextRequestId = 1;

    public Dictionary<int, JsonObject> DuplicateRequests { get; } = [];
    public Dictionary<int, JsonObject> CatalogRequests { get; } = [];

    public static IResult Error(int status, string code, string message)
        => Results.Json(new { error = new { code, message, retryable = false } }, statusCode: status);

    /// <summary>
    /// Signs in with identifier (or username) and a password or a PIN; the token lasts eight hours.
    /// </summary>
    public IResult Login(JsonObject body)
    {
        var name = Text(body, "identifier") ?? Text(body, "username");
        var user = Items("users").FirstOrDefault(item => string.Equals(Text(item, "username"), name, StringComparison.OrdinalIgnoreCase));
        var password = Text(body, "password");
        var pin = Text(body, "pin");
        var valid = user is not null && (password is not null ? password == Text(user, "password") : pin is not null && pin == Text(user, "pin"));
        if (!valid) return Error(401, "INVALID_CREDENTIALS", "The user name, password or PIN is not valid.");

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var expiresAt = DateTimeOffset.UtcNow.AddHours(8);
        var publicUser = new JsonObject
        {
            ["user_id"] = user!["user_id"]!.DeepClone(),
            ["username"] = Text(user, "username"),
            ["first_name"] = Text(user, "first_name"),
            ["last_name"] = Text(user, "last_name"),
            ["roles"] = user["roles"]!.DeepClone()
        };
        lock (gate) sessions[token] = (publicUser, expiresAt);
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_at = expiresAt, user = publicUser, tool = new { source = "lordelio" } });
    }

    /// <summary>The signed-in user behind a bearer token, or null for a missing, unknown, revoked or expired one.</summary>
    public JsonObject? UserFor(string authorization)
    {
        lock (gate)
        {
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                && sessions.TryGetValue(authorization["Bearer ".Length..], out var session)
                && session.ExpiresAt > DateTimeOffset.UtcNow ? session.User : null;
        }
    }

    public IResult Logout(string authorization)
    {
        lock (gate) sessions.Remove(authorization["Bearer ".Length..]);
        return Results.Json(new { ok = true });
    }

    public IResult CreationOptions() => Results.Json(new { lots = seed["lots"], unit_categories = seed["unit_categories"] });

    public IResult ToolConfiguration() => Results.Json(seed["tool_configuration"]);

    /// <summary>
    /// Finds the stored units that share the unit or BIOS serial, system UUID or asset tag (or the
    /// given unit_id). One match is MATCHED, none NOT_FOUND with a creation policy, several need review.
    /// </summary>
    public IResult Resolve(JsonObject body)
    {
        lock (gate)
        {
            var unitId = Number(body, "unit_id");
            var found = units
                .Select(unit => (Unit: unit, Reasons: unitId is { } id ? (unit.UnitId == id ? ["unit_id"] : []) : Reasons(unit, body)))
                .Where(match => match.Reasons.Count > 0)
                .ToList();
            var creationAllowed = found.Count == 0 && CanCreate(body);
            object[] blockers = found.Count switch
            {
                0 when !creationAllowed => [new { code = "CREATION_NOT_ALLOWED", message = "Choose an existing lot and unit category before creating a unit." }],
                > 1 => [new { code = "MULTIPLE_MATCHES", message = "Several units match these identifiers; review them before any change." }],
                _ => []
            };
            return Results.Json(new
            {
                status = found.Count switch { 0 => "NOT_FOUND", 1 => "MATCHED", _ => "MULTIPLE_MATCHES" },
                match_mode = unitId is null ? "identifiers" : "unit_id",
                match_count = found.Count,
                requires_user_review = found.Count > 1,
                matches = found.Select(match => MatchJson(match.Unit, match.Reasons)).ToArray(),
                candidates = Array.Empty<object>(),
                creation_policy = new
                {
                    evaluated = true,
                    creation_allowed = creationAllowed,
                    reason = creationAllowed ? "No unit matches these identifiers." : found.Count > 0 ? "A unit already matches these identifiers." : "The lot or unit category does not exist.",
                    duplicate_match_creation_allowed = false,
                    duplicate_creation_requires_confirmation = false
                },
                unit = found.Count == 1 ? UnitJson(found[0].Unit) : null,
                preflight = Preflight(blockers, found.Count == 1 ? "UPDATE" : creationAllowed ? "CREATE" : "NONE")
            });
        }
    }

    /// <summary>
    /// Creates a unit when no unit_id is given (its lot and category must exist), else updates that
    /// unit. A submission_id seen before gets its first answer again and changes nothing.
    /// </summary>
    public IResult Commit(JsonObject body)
    {
        lock (gate)
        {
            var submissionId = Text(body, "submission_id");
            if (submissionId is null) return Error(422, "MISSING_SUBMISSION_ID", "A submission_id is required.");
            if (commits.TryGetValue(submissionId, out var earlier)) return Results.Json(earlier);

            Unit? unit;
            var unitId = Number(body, "unit_id");
            if (unitId is not null)
            {
                unit = units.FirstOrDefault(item => item.UnitId == unitId);
                if (unit is null) return Error(404, "UNIT_NOT_FOUND", $"Unit {unitId} does not exist.");
            }
            else
            {
                if (!CanCreate(body)) return Error(422, "CREATION_NOT_ALLOWED", "The lot or unit category does not exist.");
                unit = new Unit { UnitId = nextUnitId++ };
                units.Add(unit);
            }

            Apply(unit, body);
            var fields = body["fields"];
            var summary = string.Join(" ", new[] { Text(fields?["manufacturer"], "value"), Text(fields?["unit_model"], "value") }.Where(part => part is not null));
            unit.ModelSummary = summary.Length > 0 ? summary : unit.ModelSummary;
            var answer = new JsonObject
            {
                ["status"] = "COMMITTED",
                ["action"] = unitId is null ? "CREATED" : "UPDATED",
                ["unit_id"] = unit.UnitId,
                ["submission_id"] = submissionId
            };
            commits[submissionId] = answer;
            return Results.Json(answer);
        }
    }

    /// <summary>Applies a confirmed unit action: the unit moves to the lot and takes the identifiers sent.</summary>
    public IResult UnitAction(JsonObject body)
    {
        lock (gate)
        {
            var unit = units.FirstOrDefault(item => item.UnitId == Number(body, "unit_id"));
            if (unit is null) return Error(404, "UNIT_NOT_FOUND", "The unit does not exist.");
            if (!Exists("lots", "lot_id", Number(body, "lot_id"))) return Error(422, "LOT_NOT_FOUND", "The lot does not exist.");
            Apply(unit, body);
            return Results.Json(new { status = "APPLIED", action = "UNIT_UPDATED", unit_id = unit.UnitId, preflight = Preflight([], "UPDATE") });
        }
    }

    public IResult RequestDuplicate(JsonObject body)
    {
        if (!Exists("lots", "lot_id", Number(body, "lot_id")) || !Exists("unit_categories", "config_value_id", Number(body, "unit_category_config_value_id"))
            || Text(body, "system_uuid") is null || (Text(body, "requester_note")?.Length ?? 0) < 10)
            return Error(422, "INVALID_DUPLICATE_REQUEST", "Lot, category, UUID and a note of at least 10 characters are required.");
        return Record(DuplicateRequests, body, id => new JsonObject
        {
            ["request_id"] = id, ["status"] = "PENDING_REVIEW", ["can_commit"] = false, ["consumed"] = false,
            ["next_action"] = "WAIT_FOR_APPROVAL", ["message"] = "The intentional duplicate request awaits a reviewer."
        });
    }

    /// <summary>Records a model or processor catalog request; nameField holds what is asked for.</summary>
    public IResult RequestCatalog(JsonObject body, string nameField)
    {
        var name = Text(body, nameField);
        if (name is null) return Error(422, "INVALID_CATALOG_REQUEST", $"The {nameField} is required.");
        return Record(CatalogRequests, body, id => new JsonObject
        {
            ["request_id"] = id, ["status"] = "PENDING_REVIEW", ["next_action"] = "WAIT_FOR_CATALOG_REVIEW",
            ["message"] = $"Catalog request for {name} recorded."
        });
    }

    public IResult Read(Dictionary<int, JsonObject> requests, int id)
    {
        lock (gate)
        {
            return requests.TryGetValue(id, out var request) ? Results.Json(request) : Error(404, "REQUEST_NOT_FOUND", $"Request {id} does not exist.");
        }
    }

    /// <summary>Lists an employee's project sheets; hidden ones only when asked.</summary>
    public IResult ListProjects(JsonObject body)
    {
        var employee = Employee(Text(body, "empId"));
        if (employee is null) return Results.Json(new { ok = false, empId = Text(body, "empId"), error = $"EMP ID {Text(body, "empId")} is not on the Sheets roster." });
        var showHidden = body["showHidden"]?.GetValue<bool>() ?? false;
        var projects = employee["projects"]!.AsArray()
            .Where(project => showHidden || !(project!["hidden"]?.GetValue<bool>() ?? false))
            .Select(project => Text(project, "name"))
            .ToArray();
        return Results.Json(new { ok = true, empId = Text(employee, "emp_id"), employeeName = Text(employee, "name"), targetSpreadsheetId = Text(employee, "spreadsheet_id"), projects });
    }

    /// <summary>Looks for the serial or asset tag in the project's sheet.</summary>
    public IResult CheckDuplicate(JsonObject body)
    {
        var (employee, project, error) = Project(Text(body, "empId"), Text(body, "projectId"));
        if (error is not null) return Results.Json(new { ok = false, error });
        lock (gate)
        {
            var rows = Rows(employee!, project!);
            var serial = Text(body, "serial");
            var assetTag = Text(body, "assetTag");
            var index = FindRow(rows, serial, assetTag);
            string?[] matches = index < 0 ? [] : [SerialColumns.Any(column => Same(Text(rows[index], column), serial)) ? serial : assetTag];
            return Results.Json(new { ok = true, duplicate = index >= 0, sheetName = Text(project, "name"), rowNumber = index < 0 ? (int?)null : index + 2, employeeName = Text(employee, "name"), matches });
        }
    }

    /// <summary>
    /// Appends the project's prepared row (the row kind the project names) to its sheet. A row with
    /// the same serial or asset tag is kept on skip, replaced on overwrite, or joined on append.
    /// While another upload writes the same sheet the answer is busy and retryable.
    /// </summary>
    public IResult Upload(JsonObject body)
    {
        var session = body["session"];
        var (employee, project, error) = Project(Text(body, "empId"), Text(session, "projectId"));
        if (error is not null) return Results.Json(new { ok = false, error });
        if (body["preparedRows"]?[Text(project, "row")!] is not JsonObject row) return Results.Json(new { ok = false, error = "The upload carries no row for this sheet." });

        var writer = writers.GetOrAdd($"{Text(employee, "spreadsheet_id")}/{Text(project, "name")}", _ => new SemaphoreSlim(1, 1));
        if (!writer.Wait(0)) return Results.Json(new { ok = false, busy = true, retryable = true, retryAfterMs = 250, error = "The sheet is being written." });
        try
        {
            lock (gate)
            {
                var rows = Rows(employee!, project!);
                var action = Text(session, "duplicateAction") ?? "skip";
                var index = FindRow(rows, Text(body["device"], "serialNumber"), Text(body["device"], "uid"));
                var duplicate = index >= 0;
                if (duplicate && action == "overwrite") rows[index] = (JsonObject)row.DeepClone();
                else if (!duplicate || action == "append") { rows.Add((JsonObject)row.DeepClone()); index = rows.Count - 1; }
                return Results.Json(new { ok = true, duplicate, sheetName = Text(project, "name"), rowNumber = index + 2, duplicateAction = action, employeeName = Text(employee, "name") });
            }
        }
        finally
        {
            writer.Release();
        }
    }

    private IResult Record(Dictionary<int, JsonObject> requests, JsonObject body, Func<int, JsonObject> answer)
    {
        lock (gate)
        {
            var id = nextRequestId++;
            requests[id] = answer(id);
            return Results.Json(requests[id]);
        }
    }

    private bool CanCreate(JsonObject body)
        => Exists("lots", "lot_id", Number(body, "lot_id")) && Exists("unit_categories", "config_value_id", Number(body, "unit_category_config_value_id"));

    private static List<string> Reasons(Unit unit, JsonObject body)
    {
        List<string> reasons = [];
        if (Same(unit.UnitSerial, Text(body, "unit_serial_number"))) reasons.Add("unit_serial_number");
        if (Same(unit.BiosSerial, Text(body, "bios_serial_number"))) reasons.Add("bios_serial_number");
        if (Same(unit.SystemUuid, Text(body, "system_uuid"))) reasons.Add("system_uuid");
        if (Same(unit.AssetTag, Text(body, "asset_tag"))) reasons.Add("asset_tag");
        return reasons;
    }

    private static void Apply(Unit unit, JsonObject body)
    {
        unit.LotId = Number(body, "lot_id") ?? unit.LotId;
        unit.AssetTag = Text(body, "asset_tag") ?? unit.AssetTag;
        unit.UnitSerial = Text(body, "unit_serial_number") ?? unit.UnitSerial;
        unit.BiosSerial = Text(body, "bios_serial_number") ?? unit.BiosSerial;
        unit.SystemUuid = Text(body, "system_uuid") ?? unit.SystemUuid;
    }

    private object UnitJson(Unit unit) => new
    {
        unit_id = unit.UnitId, asset_tag = unit.AssetTag, unit_serial_number = unit.UnitSerial, bios_serial_number = unit.BiosSerial,
        system_uuid = unit.SystemUuid, lot_id = unit.LotId, assigned_to_user_id = (int?)null
    };

    private object MatchJson(Unit unit, List<string> reasons) => new
    {
        unit_id = unit.UnitId, asset_tag = unit.AssetTag, unit_serial_number = unit.UnitSerial, bios_serial_number = unit.BiosSerial,
        model_summary = unit.ModelSummary, match_reasons = reasons,
        lot = new { lot_id = unit.LotId, name = Text(Items("lots").FirstOrDefault(lot => Number(lot, "lot_id") == unit.LotId), "name") ?? "" },
        assignment = (object?)null, status = (object?)null
    };

    private static object Preflight(object[] blockers, string action) => new
    {
        can_proceed = blockers.Length == 0, blockers, warnings = Array.Empty<object>(), catalog_issues = Array.Empty<object>(),
        unit_action = new { action }, restoration = new { required = false }
    };

    private (JsonNode? Employee, JsonNode? Project, string? Error) Project(string? empId, string? projectName)
    {
        var employee = Employee(empId);
        if (employee is null) return (null, null, $"EMP ID {empId} is not on the Sheets roster.");
        var project = employee["projects"]!.AsArray().FirstOrDefault(item => Same(Text(item, "name"), projectName));
        return project is null ? (employee, null, $"Project {projectName} is not in {Text(employee, "name")}'s workbook.") : (employee, project, null);
    }

    private JsonNode? Employee(string? empId) => Items("employees").FirstOrDefault(item => Same(Text(item, "emp_id"), empId?.Trim()));

    private List<JsonObject> Rows(JsonNode employee, JsonNode project)
    {
        var key = $"{Text(employee, "spreadsheet_id")}/{Text(project, "name")}";
        return sheets.TryGetValue(key, out var rows) ? rows : sheets[key] = [];
    }

    private static int FindRow(List<JsonObject> rows, string? serial, string? assetTag)
        => rows.FindIndex(row => SerialColumns.Any(column => Same(Text(row, column), serial)) || Same(Text(row, "Asset Tag"), assetTag));

    private IEnumerable<JsonNode> Items(string name) => seed[name]!.AsArray().OfType<JsonNode>();

    private bool Exists(string list, string idField, int? id) => id is not null && Items(list).Any(item => Number(item, idField) == id);

    private static bool Same(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A string member's trimmed text, or null when it is absent, not a string or blank.</summary>
    private static string? Text(JsonNode? node, string name)
        => node?[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    private static int? Number(JsonNode? node, string name)
        => node?[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;
}

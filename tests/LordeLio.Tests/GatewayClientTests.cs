/*
 * Exercises GatewayClient, which signs in and posts raw JSON to the gateway, and
 * BrokerSheetsClient, which works through a signed-in GatewayClient. GatewayClient is built
 * without an address, after GatewayFixture has put the gateway root into LORDELIO_GATEWAY_URL. Its
 * errors surface as InvalidOperationException rather than FennoVexException. The sheet tests
 * depend on the gateway's stored projects and rows, so each upload uses a fresh serial and reads
 * row numbers back through duplicate checks.
 */
using System.Text.Json;
using JalnoVex;
using LordeLio.FennoVex;
using LordeLio.GoogleSheets;

namespace LordeLio.Tests;

[Collection("gateway")]
public class GatewayClientTests(GatewayFixture gateway)
{
    /// <summary>
    /// Needs no fixture state; signs in as the employee whose projects and sheets the tests below
    /// use.
    /// </summary>
    private static async Task<GatewayClient> SignedInAsync()
    {
        var client = new GatewayClient();
        await client.LoginAsync("emp42", "rowe-bench-7", usePin: false);
        return client;
    }

    [Fact]
    public async Task ReachesTheGatewaySignsInReadsOptionsAndSignsOut()
    {
        using var client = new GatewayClient();
        Assert.True(await client.IsReachableAsync());

        // A PIN sign-in followed by a password sign-in leaves the client on the later session,
        // which then reads three lots.
        await client.LoginAsync("ana.tech", "482913", usePin: true);
        Assert.Equal("Ana Tech", client.Session!.User.DisplayName);
        await client.LoginAsync("ana.tech", "refurb-2026", usePin: false);
        Assert.Equal(3, (await client.GetOptionsAsync()).Lots.Count);

        // The bearer token is kept so that a raw HttpClient can show logout revoked it on the
        // gateway.
        var token = client.BearerToken;
        await client.LogoutAsync();
        Assert.False(client.IsSignedIn);
        // Once signed out, the client refuses authenticated calls with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetOptionsAsync());
        using var http = new HttpClient { BaseAddress = gateway.Root };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/units/creation-options")).StatusCode);
    }

    [Fact]
    public async Task ExportPreflightThenCommitCreatesAndThenUpdatesTheUnit()
    {
        using var client = await SignedInAsync();
        var serial = $"SN-{Guid.NewGuid():N}";
        async Task<JsonElement> ResolveAsync()
        {
            // The payload ExportWindow.ResolveAsync posts.
            var payload = (Dictionary<string, object?>)CanonicalInventoryBuilder.Build(Samples.Laptop(), Samples.Checks(), false);
            // Unit and BIOS serial get the same fresh value, which is how the second resolve finds
            // exactly the unit committed here.
            payload["lot_id"] = 12; payload["unit_serial_number"] = serial; payload["bios_serial_number"] = serial; payload["unit_category_config_value_id"] = 7;
            using var response = await client.PostAuthenticatedAsync("api/v1/units/resolve", payload);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        var first = await ResolveAsync();
        Assert.Equal("NOT_FOUND", first.GetProperty("status").GetString());
        Assert.True(first.GetProperty("creation_policy").GetProperty("creation_allowed").GetBoolean());
        // The asset tag and UUID are empty, so matching rests on the serial alone.
        var context = new SolderioCommitContext(null, 12, 7, "", serial, serial, "", false, "New unit", null);
        using (var created = await client.PostAuthenticatedAsync("api/v1/units/commit",
            CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false, context, Guid.NewGuid())))
        {
            Assert.True(created.IsSuccessStatusCode);
        }

        var second = await ResolveAsync();
        Assert.Equal(1, second.GetProperty("match_count").GetInt32());
        var unitId = second.GetProperty("unit").GetProperty("unit_id").GetInt32();
        using var updated = await client.PostAuthenticatedAsync("api/v1/units/commit",
            CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false, context with { UnitId = unitId }, Guid.NewGuid()));
        // The update posts the same context with the resolved unit id, and the reply names that
        // same unit.
        Assert.Equal(unitId, JsonDocument.Parse(await updated.Content.ReadAsStringAsync()).RootElement.GetProperty("unit_id").GetInt32());
    }

    [Fact]
    public async Task RefusedSignInsSayWhy()
    {
        using var client = new GatewayClient();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("ana.tech", "nope", usePin: false));
        // The message joins the client name, the HTTP status and the gateway's error text.
        Assert.Equal("LorroRex HTTP 401: The user name, password or PIN is not valid.", error.Message);
        // A PIN containing a letter is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoginAsync("ana.tech", "12a456", usePin: true));
    }

    [Fact]
    public async Task ListsProjectsWithHiddenSheetsOnlyWhenAsked()
    {
        using var client = await SignedInAsync();
        using var sheets = new BrokerSheetsClient(client);

        // The employee id matches regardless of case, and hidden sheets such as the archive appear
        // only when the second argument is true.
        var visible = await sheets.ListProjectsAsync("emp42", false);
        Assert.True(visible.Ok);
        Assert.Equal("Ben Rowe", visible.EmployeeName);
        Assert.Equal(["Project North", "ELS Intake"], visible.Projects);
        Assert.Contains("Archive 2025", (await sheets.ListProjectsAsync("EMP42", true)).Projects!);

        // An unknown employee raises no exception: the reply is not Ok, and its error names the
        // id.
        var unknown = await sheets.ListProjectsAsync("EMP00", false);
        Assert.False(unknown.Ok);
        Assert.Contains("EMP00", unknown.Error);
    }

    [Fact]
    public async Task UploadFindsItsDuplicateAndHonoursSkipAppendAndOverwrite()
    {
        using var client = await SignedInAsync();
        using var sheets = new BrokerSheetsClient(client);
        var serial = $"SN-{Guid.NewGuid():N}";
        // Replacing the identity section puts the fresh serial into the payload, so duplicate
        // checks only see rows this test wrote.
        var inventory = Samples.Laptop(Samples.Section("identity", ("Manufacturer", "HP"), ("Model", "HP EliteBook 840 G8 Notebook PC"), ("Serial number", serial)));
        object Payload(string action, string comments = "") => UploadPayloadBuilder.Build(inventory, Samples.Checks(),
            new UploadOperatorInput("EMP42", "ELS Intake", action, "A-7", "Ben Rowe", Comments: comments));

        // The check takes employee id, project, serial and two empty strings, and nothing matches
        // before the first upload.
        Assert.False((await sheets.CheckDuplicateAsync("EMP42", "ELS Intake", serial, "", "")).Duplicate);
        // With no duplicate yet, even the skip action writes a row.
        var first = await sheets.UploadAsync(Payload("skip"));
        Assert.True(first.Ok);
        Assert.False(first.Duplicate);
        Assert.Equal("ELS Intake", first.SheetName);

        var found = await sheets.CheckDuplicateAsync("EMP42", "ELS Intake", serial, "", "");
        Assert.True(found.Duplicate);
        Assert.Equal(first.RowNumber, found.RowNumber);

        // Skip on a known serial reports the duplicate and its existing row, append adds a later
        // row, and overwrite reuses the first row and echoes the action.
        var skipped = await sheets.UploadAsync(Payload("skip"));
        Assert.True(skipped.Duplicate);
        Assert.Equal(first.RowNumber, skipped.RowNumber);
        var appended = await sheets.UploadAsync(Payload("append"));
        Assert.True(appended.RowNumber > first.RowNumber);
        var overwritten = await sheets.UploadAsync(Payload("overwrite", "Second look."));
        Assert.Equal(first.RowNumber, overwritten.RowNumber);
        Assert.Equal("overwrite", overwritten.DuplicateAction);

        // An unknown project yields a reply that is not Ok, not an exception.
        var unknownProject = await sheets.CheckDuplicateAsync("EMP42", "Nowhere", serial, "", "");
        Assert.False(unknownProject.Ok);
    }
}

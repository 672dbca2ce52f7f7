/*
 * Drives FennoVexClient end to end against the in-process gateway from GatewayFixture. It covers
 * sign-in by password or PIN, logout, creation options, tool configuration, unit resolve and
 * commit, unit actions, intentional duplicate requests and catalog requests. All tests share one
 * gateway and its stored units, so each builds serials and UUIDs from fresh GUIDs to keep earlier
 * units from matching. Most follow the order the tool needs: sign in, resolve, commit the
 * canonical payload, then resolve again to see the result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using LordeLio.FennoVex;

namespace LordeLio.Tests;

/// <summary>
/// The "gateway" collection gives every class in it one shared GatewayFixture, and xUnit does not
/// run tests of one collection in parallel with each other.
/// </summary>
[Collection("gateway")]
public class FennoVexClientTests(GatewayFixture gateway)
{
    /// <summary>
    /// Lot 12 and category 7 are fixed, while serial and UUID default to fresh GUID-based values,
    /// so a resolve only finds units this test committed.
    /// </summary>
    private static SolderioResolveRequest Request(int? unitId = null, string? serial = null, string? uuid = null)
        => new(unitId, 12, 7, null, serial ?? $"SN-{Guid.NewGuid():N}", null, uuid ?? Guid.NewGuid().ToString(), null);

    /// <summary>
    /// Returns a client already signed in with the password account that most tests use.
    /// </summary>
    private async Task<FennoVexClient> SignedInAsync()
    {
        var client = gateway.LorroRex();
        await client.LoginAsync("ana.tech", "refurb-2026");
        return client;
    }

    [Fact]
    public async Task SignsInWithPasswordOrPinReadsTheUserAndLogsOut()
    {
        using var client = gateway.LorroRex();
        // The user name is given with surrounding spaces, yet sign-in succeeds and
        // GetCurrentUserAsync reports it trimmed.
        var session = await client.LoginAsync(" ana.tech ", "refurb-2026");
        Assert.True(client.IsSignedIn);
        Assert.Equal("Ana Tech", session.User.DisplayName);
        Assert.Equal("ana.tech", (await client.GetCurrentUserAsync()).Username);

        // Signing in again with a PIN replaces the session with a different user, whose roles come
        // back in this order.
        await client.LoginAsync("emp42", "205118", usePin: true);
        Assert.Equal(["technician", "lead"], (await client.GetCurrentUserAsync()).Roles);

        // The token is kept so that a raw HttpClient can show, below, that logout revoked it on
        // the gateway and not only in the client.
        var token = client.Session!.AccessToken;
        await client.LogoutAsync();
        Assert.False(client.IsSignedIn);
        // After logout the client's own calls fail with a FennoVexException carrying 401.
        var local = await Assert.ThrowsAsync<FennoVexException>(() => client.GetCreationOptionsAsync());
        Assert.Equal(401, local.StatusCode);

        using var http = new HttpClient { BaseAddress = new Uri(gateway.Root, "api/v1/") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("auth/me")).StatusCode);
    }

    [Fact]
    public async Task WrongCredentialsAreRefused()
    {
        using var client = gateway.LorroRex();
        // A bad password surfaces as a FennoVexException with the gateway's status, its error code
        // and a non-retryable flag.
        var error = await Assert.ThrowsAsync<FennoVexException>(() => client.LoginAsync("ana.tech", "wrong"));
        Assert.Equal(401, error.StatusCode);
        Assert.Equal("INVALID_CREDENTIALS", error.Code);
        Assert.False(error.Retryable);

        // A five-digit PIN is rejected as an argument error rather than a 401, and neither failed
        // attempt leaves a session.
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoginAsync("ana.tech", "48291", usePin: true));
        Assert.False(client.IsSignedIn);
    }

    [Fact]
    public async Task ReadsCreationOptionsAndToolConfiguration()
    {
        using var client = await SignedInAsync();
        var options = await client.GetCreationOptionsAsync();
        // Lots carry their parent lot id, so the nesting can be rebuilt from the flat list.
        Assert.Equal(11, options.Lots.Single(lot => lot.Name == "Bench A").ParentLotId);
        Assert.Contains(options.UnitCategories, category => category.Label == "Laptop");

        var configuration = await client.RefreshToolConfigurationAsync();
        Assert.Equal("2026.12.1", configuration.ConfigurationVersion);
        // A second refresh returns the very same configuration object, not just an equal copy.
        Assert.Same(configuration, await client.RefreshToolConfigurationAsync());
    }

    [Fact]
    public async Task ResolveCommitResolveAndUpdateTheSameUnit()
    {
        using var client = await SignedInAsync();
        // The resolve request carries the full canonical payload alongside the identifiers.
        var request = Request() with { CanonicalPayload = CanonicalInventoryBuilder.Build(Samples.Laptop(), Samples.Checks(), false) };

        var first = await client.ResolveUnitAsync(request);
        Assert.Equal("NOT_FOUND", first.Status);
        Assert.Equal(0, first.MatchCount);
        Assert.True(first.CreationPolicy!.CreationAllowed);

        var context = new SolderioCommitContext(null, 12, 7, "A-1", request.UnitSerialNumber, null, request.SystemUuid, false, "New unit");
        var submission = Guid.NewGuid();
        var created = await client.CommitAsync(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false, context, submission));
        Assert.Equal("CREATED", created.Action);
        // Committing the same submission id twice returns the same unit id, so a retried commit
        // does not create a second unit.
        var again = await client.CommitAsync(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false, context, submission));
        Assert.Equal(created.UnitId, again.UnitId);

        var matched = await client.ResolveUnitAsync(request);
        Assert.Equal("MATCHED", matched.Status);
        Assert.Equal(1, matched.MatchCount);
        Assert.Equal(created.UnitId, matched.Unit!.UnitId);
        // The model summary joins make and model as scanned, not in normalised form.
        Assert.Equal("Dell Inc. Latitude 5490", matched.AllMatches.Single().ModelSummary);

        var updated = await client.CommitAsync(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false,
            context with { UnitId = created.UnitId }, Guid.NewGuid()));
        Assert.Equal("UPDATED", updated.Action);
        Assert.Equal(created.UnitId, updated.UnitId);
        Assert.Equal(1, (await client.ResolveUnitAsync(request)).MatchCount);
    }

    [Fact]
    public async Task SeveralMatchesNeedReviewAndAnUnknownLotCannotCreate()
    {
        using var client = await SignedInAsync();
        var serial = $"SN-{Guid.NewGuid():N}";
        // Two units share one serial but have different UUIDs, and both are committed with no
        // checks at all.
        foreach (var uuid in new[] { "UUID-A", "UUID-B" }.Select(id => id + serial))
        {
            await client.CommitAsync(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), [], false,
                new SolderioCommitContext(null, 12, 7, null, serial, null, uuid, false, null), Guid.NewGuid()));
        }

        // Resolving by that serial with a fresh UUID finds both units and asks the user to choose.
        var several = await client.ResolveUnitAsync(Request(serial: serial));
        Assert.True(several.RequiresUserReview);
        Assert.Equal(2, several.AllMatches.Count);

        // Lot 999 does not exist, so both the creation policy and the preflight refuse.
        var unknownLot = await client.ResolveUnitAsync(Request() with { LotId = 999 });
        Assert.False(unknownLot.CreationPolicy!.CreationAllowed);
        Assert.False(unknownLot.Preflight!.CanProceed);
    }

    [Fact]
    public void ASingleResolvedUnitKeepsItsAssignment()
    {
        // This reply holds a single unit and no list of matches, yet AllMatches is filled from it;
        // its display text joins asset tag, lot and assigned user with " | ".
        var reply = JsonSerializer.Deserialize<SolderioResolveResponse>(
            """{"status":"MATCHED","match_count":1,"unit":{"unit_id":9,"asset_tag":"A-9","lot_id":42,"assigned_to_user_id":7}}""")!;

        Assert.Equal("Existing unit | Asset A-9 | Lot 42 | Assigned to 7", reply.AllMatches.Single().DisplayText);
    }

    [Fact]
    public async Task ApplyingAUnitActionMovesTheUnit()
    {
        using var client = await SignedInAsync();
        var request = Request();
        var created = await client.CommitAsync(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), [], false,
            new SolderioCommitContext(null, 12, 7, null, request.UnitSerialNumber, null, request.SystemUuid, false, null), Guid.NewGuid()));

        // The action carries the unit id and a new lot; resolving the original request, which
        // still names lot 12, finds the unit now in lot 11.
        var action = await client.ApplyUnitActionAsync(request with { UnitId = created.UnitId, LotId = 11 });
        Assert.Equal(created.UnitId, action.UnitId);
        Assert.Equal(11, (await client.ResolveUnitAsync(request)).Unit!.LotId);
        // Without a unit id the action is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => client.ApplyUnitActionAsync(request));
    }

    [Fact]
    public async Task IntentionalDuplicateRequestIsStoredAndReadBack()
    {
        using var client = await SignedInAsync();
        // A request with no target unit and a reason that is short once trimmed is refused as an
        // argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => client.RequestIntentionalDuplicateAsync(Request(), null, "  too short  "));

        var sent = await client.RequestIntentionalDuplicateAsync(Request(), 1001, "Board swapped, same chassis serial.");
        var read = await client.GetIntentionalDuplicateRequestAsync(sent.RequestId);
        // Reading the request back yields a value equal to the one returned on sending, and a
        // fresh request does not yet allow a commit.
        Assert.Equal(sent, read);
        Assert.False(read.CanCommit);
    }

    [Fact]
    public async Task CatalogRequestsAreStoredAndReadBack()
    {
        using var client = await SignedInAsync();
        // The model name is sent padded with spaces, and the stored request's message still
        // contains it.
        var model = await client.RequestModelAsync(3, 7, " Latitude 7450 ", "Not in the catalog yet.");
        var processor = await client.RequestProcessorAsync(44, "Intel Core Ultra 7 165U", 1.7, "New CPU.");

        Assert.NotEqual(model.RequestId, processor.RequestId);
        Assert.Contains("Latitude 7450", (await client.GetCatalogRequestAsync(model.RequestId)).Message);
        Assert.Equal(processor, await client.GetCatalogRequestAsync(processor.RequestId));
        // An unknown request id comes back as a FennoVexException with 404.
        var missing = await Assert.ThrowsAsync<FennoVexException>(() => client.GetCatalogRequestAsync(999_999));
        Assert.Equal(404, missing.StatusCode);
    }
}

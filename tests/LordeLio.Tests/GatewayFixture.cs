/*
 * Starts the gateway server in-process on a free local port, once for the whole test collection,
 * and publishes its root address for the clients the tests build.
 */
using LordeLio.FennoVex;
using LordeLioGateway;
using Microsoft.AspNetCore.Builder;

namespace LordeLio.Tests;

/// <summary>Starts the gateway stand-in on 127.0.0.1 and points GatewayClient at it.</summary>
public sealed class GatewayFixture : IAsyncLifetime
{
    public const string ToolKey = "test-tool-key";
    private WebApplication? app;

    public Uri Root { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and the same tool key goes to the server and to
        // every FennoVexClient made below.
        app = GatewayServer.Create(["--urls", "http://127.0.0.1:0", "--ToolKey", ToolKey]);
        await app.StartAsync();
        // The port is only known after start, and the trailing slash makes relative URIs such as
        // "api/v1/" append to the root instead of replacing its last segment.
        Root = new Uri(app.Urls.First().TrimEnd('/') + "/");
        Environment.SetEnvironmentVariable("LORDELIO_GATEWAY_URL", Root.ToString());
    }

    public Task DisposeAsync() => app!.DisposeAsync().AsTask();

    public FennoVexClient LorroRex() => new(ToolKey, baseUri: new Uri(Root, "api/v1/"));
}

[CollectionDefinition("gateway")]
public sealed class GatewayCollection : ICollectionFixture<GatewayFixture>;

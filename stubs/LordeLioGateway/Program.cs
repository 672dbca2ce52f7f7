// Stand-in for the servers LordeLio for PC talks to and that can't be had here: the LordeLio
// gateway (GET /health and api/v1/, called by the program's GatewayClient), the LorroRex tool API
// (api/v1/, called by FennoVexClient) and the Google Sheets broker behind the gateway
// (api/v1/sheets/, called by BrokerSheetsClient). Its state lives in memory, seeded from seed.json.
// Start: dotnet run --project stubs/LordeLioGateway -- --urls http://127.0.0.1:5080 --ToolKey <key>
LordeLioGateway.GatewayServer.Create(args).Run();

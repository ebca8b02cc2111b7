// Stand-in for the relay server, which is not part of this repository: an in-memory ASP.NET Core
// app that answers the client's REST and hub calls as ../shared/relay-contract.md describes them.
// Start: dotnet run --project stubs/relay -- --urls http://127.0.0.1:5080
RelayStub.RelayServer.Build(args).Run();

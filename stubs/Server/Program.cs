// Stands in for the game's backend, the map tile services and the outside data APIs: one HTTP server on 127.0.0.1,
// answering by the Host header (the engine stand-in sends every request here when STUB_SERVER is set).
// Usage: dotnet run --project stubs/Server [port]   (default 5080)
StubServer.Server.Start(args.Length > 0 ? int.Parse(args[0]) : 5080).WaitForShutdown();

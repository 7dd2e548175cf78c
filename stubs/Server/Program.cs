// Stand-in of the shop's server: the program's start. dotnet run --project stubs/Server --urls http://127.0.0.1:5080
Brinovo.Server.ShopServer.Build(args).Run();

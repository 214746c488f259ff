// Stand-in for the Modrinth and Hangar web services: start with --urls http://127.0.0.1:PORT
StoreApis.StoreApisApp.Create(args).Run();

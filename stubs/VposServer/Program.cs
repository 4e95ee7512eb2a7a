// Stand-in for the academy's web server, for runs and tests here. ASP.NET Core on 127.0.0.1, state in
// memory, seeded from seed.json beside it. Sign-in is a plain stand-in: the seeded users and passwords.
// Usage: dotnet run --project stubs/VposServer -- --urls http://127.0.0.1:5080
VposServer.Server.Build(args).Run();

// Stand-in for the academy's web server: its HTTP API for the app, answered from the state in memory.
using System.Text.Json;

namespace VposServer;

public static class Server
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var state = new State(JsonDocument.Parse(File.ReadAllText(seed)).RootElement);
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.MapPost("/api/auth/login", (LoginRequest r) => state.Login(r) is { } s
            ? Results.Ok(new { ok = true, message = "", accessToken = s.Token, refreshToken = s.Token, aaCode = state.AcademyCode,
                aaName = state.AcademyName, eeName = s.User.Name, role = s.User.Role })
            : Results.Json(new { ok = false, message = "아이디 또는 비밀번호가 맞지 않습니다." }, statusCode: 401));
        app.MapPost("/api/auth/logout", (HttpRequest req) =>
        {
            state.Logout(req);
            return Results.Ok(new { resultCode = "0000", message = "" });
        });
        app.MapGet("/api/academy", (HttpRequest req) => state.Session(req) is { } s
            ? Results.Ok(new { ok = true, message = "", aaCode = state.AcademyCode, aaName = state.AcademyName, eeName = s.User.Name,
                role = s.User.Role, businesses = state.Businesses })
            : Unauthorized());
        return app;
    }

    public static IResult Unauthorized() =>
        Results.Json(new { ok = false, resultCode = "9001", message = "로그인이 끝났습니다. 다시 로그인해 주세요." }, statusCode: 401);
}

public sealed record LoginRequest(string LoginId, string Password, string VposId, string? Label, string? AppVersion);

// Stand-in for the academy's web server: its HTTP API for the app, answered from the state in memory.
using System.Text.Json;

namespace VposServer;

public static class Server
{
    /// <param name="state">the state to serve, or null for a new one from the seed file</param>
    public static WebApplication Build(string[] args, State? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
        state ??= new State(JsonDocument.Parse(File.ReadAllText(seed)).RootElement);
        builder.Services.AddSingleton(state);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Commands>();
        var book = state.Book;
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
        app.MapGet("/api/devices", (HttpRequest req) => state.Session(req) is not { } s ? Unauthorized()
            : s.User.Role != "admin" ? Results.Json(new { resultCode = "9003", message = "관리자만 볼 수 있어요." }, statusCode: 403)
            : Results.Ok(state.DeviceList(s)));
        app.MapPost("/api/devices/{vposId}/logout", (HttpRequest req, string vposId) => state.Session(req) is not { } s ? Unauthorized()
            : s.User.Role != "admin" ? Results.Json(new { resultCode = "9003", message = "관리자만 할 수 있어요." }, statusCode: 403)
            : state.LogoutDevice(vposId) ? Results.Ok(new { resultCode = "0000", message = "" })
            : Results.NotFound(new { resultCode = "9004", message = "없는 기기예요." }));
        app.MapPut("/api/devices/me", (HttpRequest req, DeviceUpdate u) =>
        {
            if (state.Session(req) is not { } s) return Unauthorized();
            state.UpdateDevice(s.VposId, u);
            return Results.Ok(new { resultCode = "0000", message = "" });
        });
        app.MapPost("/api/direct-payments", (HttpRequest req, DirectPay p) => state.Session(req) is not { } s ? Unauthorized()
            : Results.Ok(state.RecordDirectPay(s, p)));
        app.MapGet("/api/students", (HttpRequest req, string? q) => state.Session(req) is null ? Unauthorized()
            : Results.Ok(book.Search(q ?? "")));
        app.MapGet("/api/students/{id}/bills", (HttpRequest req, string id) => state.Session(req) is null ? Unauthorized()
            : book.Students.FirstOrDefault(s => s.Id == id) is { } st ? Results.Ok(book.Months(st)) : Results.NotFound());
        app.MapPost("/api/students/{id}/bills", (HttpRequest req, string id, CreateBill c) => state.Session(req) is null ? Unauthorized()
            : book.Students.FirstOrDefault(s => s.Id == id) is { } st ? Answer(book.Create(st, c.Month)) : Results.NotFound());
        app.MapPut("/api/bills/{id}/items", (HttpRequest req, string id, List<ItemEdit> items) => state.Session(req) is null ? Unauthorized()
            : BillOf(id) is { } b ? Answer(book.SaveItems(b, items)) : Results.NotFound());
        app.MapDelete("/api/bills/{id}", (HttpRequest req, string id) => state.Session(req) is null ? Unauthorized()
            : BillOf(id) is { } b ? Answer(book.Delete(b)) : Results.NotFound());
        app.MapPost("/api/bills/{id}/payments", (HttpRequest req, string id, PayRequest p) => state.Session(req) is null ? Unauthorized()
            : BillOf(id) is { } b ? Answer(book.Pay(b, p)) : Results.NotFound());
        app.MapPost("/api/bills/{id}/payments/{pid}/cancel", (HttpRequest req, string id, string pid, CancelRequest c) =>
            state.Session(req) is null ? Unauthorized() : BillOf(id) is { } b ? Answer(book.Cancel(b, pid, c.CancelApprovalNo)) : Results.NotFound());
        app.MapGet("/api/history/direct", (HttpRequest req, string? month) => state.Session(req) is null ? Unauthorized()
            : Results.Ok(state.DirectHistory(month)));
        app.MapGet("/api/history/bills", (HttpRequest req, string? month) => state.Session(req) is null ? Unauthorized()
            : Results.Ok(book.History(month)));
        app.MapPost("/api/direct-payments/{vdp}/cancel", (HttpRequest req, long vdp, CancelRequest c) => state.Session(req) is null ? Unauthorized()
            : Answer(state.CancelDirectPay(vdp, c.CancelApprovalNo)));
        app.MapPost("/api/direct-payments/{vdp}/memo", (HttpRequest req, long vdp, Memo m) => state.Session(req) is null ? Unauthorized()
            : state.SetMemo(vdp, m) ? Results.Ok(new { resultCode = "0000", message = "" })
            : Results.NotFound(new { resultCode = "9004", message = "없는 결제예요." }));
        app.MapHub<VposHub>("/hubs/vpos");
        // The web's command to one PC (stand-in for the academy's web): sends it and returns the PC's answer.
        app.MapPost("/api/devices/{vposId}/command", async (string vposId, CommandRequest c, Commands commands) =>
            await commands.SendAsync(vposId, c.Action, c.Payload, TimeSpan.FromSeconds(120)) is { } answer
                ? Results.Ok(answer)
                : Results.Json(new { ok = false, message = "기기가 연결되어 있지 않거나 답하지 않았어요." }, statusCode: 504));
        return app;

        Bill? BillOf(string id) => book.Bills.FirstOrDefault(b => b.Id == id);
    }

    private static IResult Answer((bool Ok, string Message) r) => r.Ok
        ? Results.Ok(new { resultCode = "0000", message = "" })
        : Results.Json(new { resultCode = "9100", message = r.Message }, statusCode: 409);

    public static IResult Unauthorized() =>
        Results.Json(new { ok = false, resultCode = "9001", message = "로그인이 끝났습니다. 다시 로그인해 주세요." }, statusCode: 401);
}

public sealed record CreateBill(string Month);

public sealed record Memo(string? StudentName, string? PhoneNumber, string? PayComment);

public sealed record CancelRequest(string? CancelApprovalNo);

public sealed record DeviceUpdate(string? Label, string? PortName, string? AppVersion);

public sealed record LoginRequest(string LoginId, string Password, string VposId, string? Label, string? AppVersion);

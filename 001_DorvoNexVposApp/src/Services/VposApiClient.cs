using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorvoNex.Vpos.App.Services;

/// <summary>학원 서버 API — 뷰모델이 부르는 호출 하나에 메서드 하나.</summary>
public sealed class VposApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public VposApiClient(AppSettings settings)
    {
        Settings = settings;
        _http = new HttpClient { BaseAddress = new Uri(settings.ServerUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    public AppSettings Settings { get; }

    /// <summary>로그인 — 성공하면 토큰을 설정에 남긴다.</summary>
    public async Task<LoginResult> LoginAsync(string loginId, string password)
    {
        using var res = await _http.PostAsJsonAsync("api/auth/login", new
        {
            loginId, password, vposId = Settings.DeviceId, label = Settings.TerminalLabel, appVersion = AppVersion,
        }, Json).ConfigureAwait(false);
        var r = await res.Content.ReadFromJsonAsync<LoginResult>(Json).ConfigureAwait(false)
            ?? new LoginResult(false, $"서버 응답이 없습니다({(int)res.StatusCode}).");
        if (r.Ok) Settings.SignIn(r);
        return r;
    }

    /// <summary>로그아웃 — 서버에 알리지 못해도 이 PC 의 토큰은 지운다.</summary>
    public async Task LogoutAsync()
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Post, "api/auth/logout").ConfigureAwait(false);
        }
        catch (HttpRequestException) { }
        finally { Settings.SignOut(); }
    }

    /// <summary>학원·사업자·로그인 사용자.</summary>
    public async Task<AcademyInfo> GetAcademyAsync() => (await GetAsync<AcademyInfo>("api/academy").ConfigureAwait(false))!;

    /// <summary>이 학원의 기기 목록(관리자만).</summary>
    public async Task<List<DeviceInfo>> GetDevicesAsync() =>
        await GetAsync<List<DeviceInfo>>("api/devices").ConfigureAwait(false) ?? [];

    /// <summary>다른 기기를 원격 로그아웃한다.</summary>
    public async Task LogoutDeviceAsync(string vposId)
    {
        using var res = await SendAsync(HttpMethod.Post, $"api/devices/{Uri.EscapeDataString(vposId)}/logout").ConfigureAwait(false);
        Check(res);
    }

    /// <summary>이 기기의 이름과 포트를 서버에 알린다.</summary>
    public async Task UpdateThisDeviceAsync()
    {
        using var res = await SendAsync(HttpMethod.Put, "api/devices/me",
            new { label = Settings.TerminalLabel, portName = Settings.PortName, appVersion = AppVersion }).ConfigureAwait(false);
        Check(res);
    }

    /// <summary>
    /// 기록 하나를 보낸다(아웃박스가 부른다): JSON 응답인지, HTTP 상태(닿지 않으면 0), 결과 코드.
    /// </summary>
    public async Task<(bool JsonOk, int Status, string? ResultCode)> PostRecordAsync(string path, JsonNode body)
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Post, path, body).ConfigureAwait(false);
            if (res.StatusCode == HttpStatusCode.Unauthorized) Check(res);
            try
            {
                var json = await res.Content.ReadFromJsonAsync<JsonElement>(Json).ConfigureAwait(false);
                return (true, (int)res.StatusCode, json.TryGetProperty("resultCode", out var c) ? c.GetString() : null);
            }
            catch (JsonException) { return (false, (int)res.StatusCode, null); }
        }
        catch (HttpRequestException) { return (false, 0, null); }
        catch (TaskCanceledException) { return (false, 0, null); }
    }

    public async Task<List<StudentInfo>> SearchStudentsAsync(string keyword) =>
        await GetAsync<List<StudentInfo>>($"api/students?q={Uri.EscapeDataString(keyword.Trim())}").ConfigureAwait(false) ?? [];

    public async Task<StudentBills> GetBillsAsync(string studentId) =>
        (await GetAsync<StudentBills>($"api/students/{studentId}/bills").ConfigureAwait(false))!;

    public Task<ApiResult> CreateBillAsync(string studentId, string month) =>
        CallAsync(HttpMethod.Post, $"api/students/{studentId}/bills", new { month });

    public Task<ApiResult> SaveBillItemsAsync(string billId, IEnumerable<object> items) =>
        CallAsync(HttpMethod.Put, $"api/bills/{billId}/items", items);

    public Task<ApiResult> DeleteBillAsync(string billId) => CallAsync(HttpMethod.Delete, $"api/bills/{billId}");

    public Task<ApiResult> PayBillAsync(string billId, object payment) => CallAsync(HttpMethod.Post, $"api/bills/{billId}/payments", payment);

    public Task<ApiResult> CancelBillPaymentAsync(string billId, string paymentId, string cancelApprovalNo) =>
        CallAsync(HttpMethod.Post, $"api/bills/{billId}/payments/{paymentId}/cancel", new { cancelApprovalNo });

    /// <summary>한 달(yyyy-MM)의 키패드 결제, null 이면 최근 30건.</summary>
    public async Task<List<DirectPayItem>> GetDirectHistoryAsync(string? month) =>
        await GetAsync<List<DirectPayItem>>("api/history/direct" + (month is null ? "" : "?month=" + month)).ConfigureAwait(false) ?? [];

    /// <summary>한 달(yyyy-MM)의 청구서 결제, null 이면 최근 30건.</summary>
    public async Task<List<InvoicePayment>> GetBillHistoryAsync(string? month) =>
        await GetAsync<List<InvoicePayment>>("api/history/bills" + (month is null ? "" : "?month=" + month)).ConfigureAwait(false) ?? [];

    public Task<ApiResult> CancelDirectPayAsync(long vdpCode, string cancelApprovalNo) =>
        CallAsync(HttpMethod.Post, $"api/direct-payments/{vdpCode}/cancel", new { cancelApprovalNo });

    // 처리 요청: 2xx 면 성공, 아니면 서버의 문구.
    private async Task<ApiResult> CallAsync(HttpMethod method, string path, object? body = null)
    {
        using var res = await SendAsync(method, path, body).ConfigureAwait(false);
        if (res.IsSuccessStatusCode) return new ApiResult(true, "");
        if (res.StatusCode == HttpStatusCode.Unauthorized) Check(res);
        var json = await res.Content.ReadFromJsonAsync<JsonElement>(Json).ConfigureAwait(false);
        return new ApiResult(false, json.TryGetProperty("message", out var m) ? m.GetString() ?? "" : $"서버 오류({(int)res.StatusCode})");
    }

    /// <summary>서버가 이 기기의 로그인을 끝냈을 때(401).</summary>
    public event Action? SignedOut;

    private void Check(HttpResponseMessage res)
    {
        if (res.StatusCode == HttpStatusCode.Unauthorized)
        {
            Settings.SignOut();
            SignedOut?.Invoke();
        }
        res.EnsureSuccessStatusCode();
    }

    public static string AppVersion => typeof(VposApiClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private async Task<T?> GetAsync<T>(string path) where T : class
    {
        using var res = await SendAsync(HttpMethod.Get, path).ConfigureAwait(false);
        Check(res);
        return await res.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (Settings.AccessToken is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        return _http.SendAsync(req);
    }
}

public sealed record AcademyInfo(string AaCode, string AaName, string EeName, string Role, List<BusinessEntry> Businesses);

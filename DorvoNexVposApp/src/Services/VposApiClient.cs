/*
 * Wraps one HttpClient around the server API, taking the address, tokens and device identity from
 * the shared settings. Every request goes through SendAsync, which adds the current bearer token
 * and a JSON body. Results come back in three styles: GetAsync throws on a failing status,
 * CallAsync turns a failing status into an ApiResult carrying the server's message, and
 * PostRecordAsync turns network failures into a tuple that the outbox judges. A 401 on any of
 * these paths goes through Check, which signs out and raises SignedOut before throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorvoNex.Vpos.App.Services;

/// <summary>The academy server's API: one method for each call that a view model makes.</summary>
public sealed class VposApiClient
{
    /// <summary>
    /// Web defaults write camelCase names and read names without regard to case, for every call
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public VposApiClient(AppSettings settings)
    {
        Settings = settings;
        // The base address is read once here, so later changes to ServerUrl in the settings do not
        // reach this client. Paths have no leading slash and resolve against it, and any request
        // running past 15 seconds is cancelled.
        _http = new HttpClient { BaseAddress = new Uri(settings.ServerUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// The same settings object is read by the hub's access-token provider, so tokens written here
    /// are seen there too.
    /// </summary>
    public AppSettings Settings { get; }

    /// <summary>Signs in; on success the tokens are kept in the settings.</summary>
    public async Task<LoginResult> LoginAsync(string loginId, string password)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/login", new
        {
            loginId, password, vposId = Settings.DeviceId, label = Settings.TerminalLabel, appVersion = AppVersion,
        }, Json).ConfigureAwait(false);
        // A body that reads as JSON null gives a failed result naming the status, e.g. "(500)".
        var login = await response.Content.ReadFromJsonAsync<LoginResult>(Json).ConfigureAwait(false)
            ?? new LoginResult(false, $"서버 응답이 없습니다({(int)response.StatusCode}).");
        if (login.Ok) Settings.SignIn(login);
        return login;
    }

    /// <summary>Signs out; this PC's tokens are cleared even when the server can't be told.</summary>
    public async Task LogoutAsync()
    {
        try
        {
            // The response is disposed unread; the finally block clears the tokens however the
            // call ends.
            using var response = await SendAsync(HttpMethod.Post, "api/auth/logout").ConfigureAwait(false);
        }
        catch (HttpRequestException) { }
        finally { Settings.SignOut(); }
    }

    /// <summary>The academy, its businesses and the signed-in user.</summary>
    public async Task<AcademyInfo> GetAcademyAsync() =>
        (await GetAsync<AcademyInfo>("api/academy").ConfigureAwait(false))!;

    /// <summary>This academy's devices (managers only).</summary>
    public async Task<List<DeviceInfo>> GetDevicesAsync() =>
        await GetAsync<List<DeviceInfo>>("api/devices").ConfigureAwait(false) ?? [];

    /// <summary>Signs another device out from here.</summary>
    public async Task LogoutDeviceAsync(string vposId)
    {
        // The id is escaped so that a slash in it stays in one segment: "a/b" becomes "a%2Fb".
        var path = $"api/devices/{Uri.EscapeDataString(vposId)}/logout";
        using var response = await SendAsync(HttpMethod.Post, path).ConfigureAwait(false);
        Check(response);
    }

    /// <summary>Tells the server this device's label and port.</summary>
    public async Task UpdateThisDeviceAsync()
    {
        var device = new { label = Settings.TerminalLabel, portName = Settings.PortName, appVersion = AppVersion };
        using var response = await SendAsync(HttpMethod.Put, "api/devices/me", device).ConfigureAwait(false);
        Check(response);
    }

    /// <summary>
    /// Sends one record (for the outbox): whether the answer was JSON, the HTTP status (0 when the server can't be
    /// reached) and the result code.
    /// </summary>
    public async Task<(bool JsonOk, int Status, string? ResultCode)> PostRecordAsync(string path, JsonNode body)
    {
        // An unreachable server and the 15-second timeout both report status 0 with no JSON.
        try
        {
            using var response = await SendAsync(HttpMethod.Post, path, body).ConfigureAwait(false);
            // On 401, Check signs out and throws HttpRequestException, which the outer catch turns
            // into (false, 0, null). Other failing statuses go on to be read, so their code
            // reaches the outbox's rules.
            if (response.StatusCode == HttpStatusCode.Unauthorized) Check(response);
            try
            {
                var json = await response.Content.ReadFromJsonAsync<JsonElement>(Json).ConfigureAwait(false);
                // A JSON answer without resultCode gives a null code.
                var resultCode = json.TryGetProperty("resultCode", out var code) ? code.GetString() : null;
                return (true, (int)response.StatusCode, resultCode);
            }
            catch (JsonException) { return (false, (int)response.StatusCode, null); }
        }
        catch (HttpRequestException) { return (false, 0, null); }
        catch (TaskCanceledException) { return (false, 0, null); }
    }

    /// <summary>
    /// The keyword is trimmed and escaped; a null body gives an empty list.
    /// </summary>
    public async Task<List<StudentInfo>> SearchStudentsAsync(string keyword) =>
        await GetAsync<List<StudentInfo>>($"api/students?q={Uri.EscapeDataString(keyword.Trim())}")
            .ConfigureAwait(false) ?? [];

    public async Task<StudentBills> GetBillsAsync(string studentId) =>
        (await GetAsync<StudentBills>($"api/students/{studentId}/bills").ConfigureAwait(false))!;

    public Task<ApiResult> CreateBillAsync(string studentId, string month) =>
        CallAsync(HttpMethod.Post, $"api/students/{studentId}/bills", new { month });

    public Task<ApiResult> SaveBillItemsAsync(string billId, IEnumerable<object> items) =>
        CallAsync(HttpMethod.Put, $"api/bills/{billId}/items", items);

    public Task<ApiResult> DeleteBillAsync(string billId) => CallAsync(HttpMethod.Delete, $"api/bills/{billId}");

    public Task<ApiResult> PayBillAsync(string billId, object payment) =>
        CallAsync(HttpMethod.Post, $"api/bills/{billId}/payments", payment);

    public Task<ApiResult> CancelBillPaymentAsync(string billId, string paymentId, string cancelApprovalNo) =>
        CallAsync(HttpMethod.Post, $"api/bills/{billId}/payments/{paymentId}/cancel", new { cancelApprovalNo });

    /// <summary>The keypad payments of one month (yyyy-MM), or with null the recent 30.</summary>
    public async Task<List<DirectPayItem>> GetDirectHistoryAsync(string? month) =>
        await GetAsync<List<DirectPayItem>>("api/history/direct" + (month is null ? "" : "?month=" + month))
            .ConfigureAwait(false) ?? [];

    /// <summary>The invoice payments of one month (yyyy-MM), or with null the recent 30.</summary>
    public async Task<List<InvoicePayment>> GetBillHistoryAsync(string? month) =>
        await GetAsync<List<InvoicePayment>>("api/history/bills" + (month is null ? "" : "?month=" + month))
            .ConfigureAwait(false) ?? [];

    public Task<ApiResult> CancelDirectPayAsync(long vdpCode, string cancelApprovalNo) =>
        CallAsync(HttpMethod.Post, $"api/direct-payments/{vdpCode}/cancel", new { cancelApprovalNo });

    // A request to act: a 2xx status is success, anything else carries the server's message.
    private async Task<ApiResult> CallAsync(HttpMethod method, string path, object? body = null)
    {
        using var response = await SendAsync(method, path, body).ConfigureAwait(false);
        // Any 2xx status counts as success, with an empty message.
        if (response.IsSuccessStatusCode) return new ApiResult(true, "");
        if (response.StatusCode == HttpStatusCode.Unauthorized) Check(response);
        // A failing status other than 401 is read for its message: a 400 with {"message":"x"}
        // gives ApiResult(false, "x").
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(Json).ConfigureAwait(false);
        // A message that is JSON null becomes "". With no message at all, the status number goes
        // into a server-error text.
        var message = json.TryGetProperty("message", out var text)
            ? text.GetString() ?? ""
            : $"서버 오류({(int)response.StatusCode})";
        return new ApiResult(false, message);
    }

    /// <summary>Raised when the server has ended this device's sign-in (401).</summary>
    public event Action? SignedOut;

    /// <summary>
    /// The sign-out happens before the throw, so by the time a caller catches HttpRequestException
    /// the tokens are cleared and SignedOut has fired. Any other non-2xx status throws as well.
    /// </summary>
    private void Check(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            Settings.SignOut();
            // This is raised on whatever thread the response completed on; subscribers that need
            // the UI must post to it themselves.
            SignedOut?.Invoke();
        }
        response.EnsureSuccessStatusCode();
    }

    public static string AppVersion => typeof(VposApiClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// The status is checked before reading, so an error body is never deserialized as T.
    /// </summary>
    private async Task<T?> GetAsync<T>(string path) where T : class
    {
        using var response = await SendAsync(HttpMethod.Get, path).ConfigureAwait(false);
        Check(response);
        return await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        // The token is read at each send, so once SignOut clears it, later requests carry no
        // Authorization header.
        if (Settings.AccessToken is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        return _http.SendAsync(request);
    }
}

public sealed record AcademyInfo(string AaCode, string AaName, string EeName, string Role,
    List<BusinessEntry> Businesses);

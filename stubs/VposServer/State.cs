// Stand-in for the academy's web server: the academy's data in memory, seeded from one JSON file.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VposServer;

public sealed record User(string LoginId, string Password, string Name, string Role);

public sealed record Session(string Token, User User, string VposId);

public sealed record DirectPay(long VDPCode, string? VposId, string Kind, string ServiceCode, decimal Amount, string ApprovalNo,
    string ApprovedAt, string? IssuerName, string? MaskedCardNo, string? Installment, string? EasyPayName, DateTime CrtDT,
    DateTime? CancelledAt, string? CancelApprovalNo, string? CodePayCode = null, string? StudentName = null,
    string? PhoneNumber = null, string? PayComment = null, string? ApprovalCatId = null);

public sealed class Device
{
    public required string VposId { get; init; }
    public string Label { get; set; } = "";
    public string? AppVersion { get; set; }
    public string? PortName { get; set; }
    public DateTime? LastSeen { get; set; }
    public DateTime? LoggedOutAt { get; set; }
}

public sealed class State
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly List<User> _users;

    public State(JsonElement seed)
    {
        var academy = seed.GetProperty("academy");
        AcademyCode = academy.GetProperty("code").GetString()!;
        AcademyName = academy.GetProperty("name").GetString()!;
        Businesses = academy.GetProperty("businesses").Deserialize<List<JsonElement>>(Web)!;
        _users = seed.GetProperty("users").Deserialize<List<User>>(Web)!;
        Book = new BillBook(seed);
    }

    public BillBook Book { get; }
    public string AcademyCode { get; }
    public string AcademyName { get; }
    public List<JsonElement> Businesses { get; }
    public Dictionary<string, Device> Devices { get; } = new();

    public Session? Login(LoginRequest r)
    {
        var user = _users.FirstOrDefault(u => u.LoginId == (r.LoginId ?? "").Trim() && u.Password == r.Password);
        if (user is null || string.IsNullOrWhiteSpace(r.VposId)) return null;
        lock (_lock)
        {
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user.LoginId}|{r.VposId}|{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}"));
            var s = new Session(token, user, r.VposId);
            _sessions[s.Token] = s;
            var d = Device(r.VposId);
            d.Label = r.Label ?? d.Label;
            d.AppVersion = r.AppVersion;
            d.LoggedOutAt = null;
            return s;
        }
    }

    /// <summary>The signed-in session of the request's bearer token, or null.</summary>
    public Session? Session(HttpRequest req)
    {
        var auth = req.Query.TryGetValue("access_token", out var t) ? "Bearer " + t : req.Headers.Authorization.ToString();
        lock (_lock)
        {
            if (!auth.StartsWith("Bearer ") || (!_sessions.TryGetValue(auth[7..], out var s) && (s = Restore(auth[7..])) is null)) return null;
            Device(s.VposId).LastSeen = DateTime.Now;
            return s;
        }
    }

    // 이 stand-in 을 다시 띄워도 로그인은 남는다: 토큰에 적힌 사용자·기기로 세션을 되살린다.
    private Session? Restore(string token)
    {
        string[] parts;
        try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split('|'); }
        catch (FormatException) { return null; }
        var user = _users.FirstOrDefault(u => parts.Length == 3 && u.LoginId == parts[0]);
        if (user is null || Devices.GetValueOrDefault(parts[1])?.LoggedOutAt is not null) return null;
        return _sessions[token] = new Session(token, user, parts[1]);
    }

    public void Logout(HttpRequest req)
    {
        if (Session(req) is not { } s) return;
        lock (_lock)
        {
            _sessions.Remove(s.Token);
            Device(s.VposId).LoggedOutAt = DateTime.Now;
        }
    }

    public HashSet<string> Online { get; } = new();
    public List<DirectPay> DirectPays { get; } = new();

    /// <summary>한 달(yyyy-MM)의 키패드 결제, 달이 없으면 최근 30건 — 최근 것부터.</summary>
    public List<DirectPay> DirectHistory(string? month)
    {
        lock (_lock)
        {
            var list = DirectPays.OrderByDescending(d => d.CrtDT).ToList();
            return month is null ? list.Take(30).ToList() : list.Where(d => d.CrtDT.ToString("yyyy-MM") == month).ToList();
        }
    }

    public (bool Ok, string Message) CancelDirectPay(long vdp, string? cancelApprovalNo)
    {
        lock (_lock)
        {
            var i = DirectPays.FindIndex(d => d.VDPCode == vdp);
            if (i < 0 || DirectPays[i].CancelledAt is not null) return (false, "취소할 결제가 없어요.");
            DirectPays[i] = DirectPays[i] with { CancelledAt = DateTime.Now, CancelApprovalNo = cancelApprovalNo };
            return (true, "");
        }
    }

    public bool SetMemo(long vdp, Memo m)
    {
        lock (_lock)
        {
            var i = DirectPays.FindIndex(d => d.VDPCode == vdp);
            if (i < 0) return false;
            DirectPays[i] = DirectPays[i] with { StudentName = m.StudentName, PhoneNumber = m.PhoneNumber, PayComment = m.PayComment };
            return true;
        }
    }

    /// <summary>키패드(직접) 결제를 장부에 남긴다. 같은 승인을 다시 보내면 9000(이미 있음).</summary>
    public object RecordDirectPay(Session s, DirectPay p)
    {
        lock (_lock)
        {
            if (DirectPays.FirstOrDefault(d => d.ApprovalNo == p.ApprovalNo && d.ApprovedAt == p.ApprovedAt && d.Kind == p.Kind) is { } old)
                return new { resultCode = "9000", message = "이미 기록된 결제예요.", vdpCode = old.VDPCode };
            var saved = p with { VDPCode = DirectPays.Count + 1, VposId = s.VposId, CrtDT = DateTime.Now, CancelledAt = null, CancelApprovalNo = null };
            DirectPays.Add(saved);
            return new { resultCode = "0000", message = "", vdpCode = saved.VDPCode };
        }
    }

    public List<object> DeviceList(Session me)
    {
        lock (_lock)
            return Devices.Values.OrderBy(d => d.VposId == me.VposId ? 0 : 1).ThenBy(d => d.Label)
                .Select(d => (object)new
                {
                    d.VposId, d.Label, d.AppVersion, d.PortName, d.LastSeen, d.LoggedOutAt,
                    IsOnline = Online.Contains(d.VposId) && d.LoggedOutAt is null, IsThisDevice = d.VposId == me.VposId,
                }).ToList();
    }

    /// <summary>그 기기의 로그인을 모두 끝낸다 — 그 기기는 다음 요청에서 401 을 받는다.</summary>
    public bool LogoutDevice(string vposId)
    {
        lock (_lock)
        {
            if (!Devices.TryGetValue(vposId, out var d)) return false;
            foreach (var token in _sessions.Where(p => p.Value.VposId == vposId).Select(p => p.Key).ToList())
                _sessions.Remove(token);
            d.LoggedOutAt = DateTime.Now;
            return true;
        }
    }

    public void UpdateDevice(string vposId, DeviceUpdate u)
    {
        lock (_lock)
        {
            var d = Device(vposId);
            d.Label = u.Label ?? d.Label;
            d.PortName = u.PortName ?? d.PortName;
            d.AppVersion = u.AppVersion ?? d.AppVersion;
        }
    }

    private Device Device(string vposId)
    {
        if (!Devices.TryGetValue(vposId, out var d)) Devices[vposId] = d = new Device { VposId = vposId };
        return d;
    }
}

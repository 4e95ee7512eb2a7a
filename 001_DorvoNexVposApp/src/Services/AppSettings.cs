using System.Text.Json;
using System.Text.Json.Serialization;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.Services;

/// <summary>이 PC 의 설정 — 사용자 설정 폴더의 JSON 파일 하나.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorvoNexVpos", "settings.json");

    private readonly object _terminalLock = new();
    private SerialCatTerminal? _terminal;

    [JsonIgnore] public string FilePath { get; private set; } = DefaultPath;

    public string ServerUrl { get; set; } = "http://127.0.0.1:5080";
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? AaCode { get; set; }
    public string? AaName { get; set; }
    public string? EeName { get; set; }
    public string? Role { get; set; }
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    public string TerminalLabel { get; set; } = "";
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 115200;
    public bool AppendLrc { get; set; } = true;
    public int CardAutoPrintCopies { get; set; } = 1;
    public int CashAutoPrintCopies { get; set; } = 1;
    public bool AutoStart { get; set; }
    public int UiScalePercent { get; set; } = 100;
    /// <summary>탭(청구서·터미널·결제내역·설정)마다 묶음: 0 = 묶지 않음, 1 = A, 2 = B.</summary>
    public int[] TabGroups { get; set; } = [0, 0, 0, 0];
    public bool QuadSplit { get; set; }
    public string UpdateFeedUrl { get; set; } = "";

    [JsonIgnore] public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);

    /// <summary>
    /// The app's one terminal for the saved port and speed, so that every request waits at its gate.
    /// It is made again only when those values change.
    /// </summary>
    public SerialCatTerminal Terminal()
    {
        lock (_terminalLock)
        {
            var options = new SerialCatOptions { PortName = PortName, BaudRate = BaudRate };
            if (_terminal is null || _terminal.Options != options)
                _terminal = new SerialCatTerminal(options);
            return _terminal;
        }
    }

    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        var s = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new() : new();
        s.FilePath = path;
        if (!File.Exists(path)) s.Save(); // 기기 ID 를 처음 한 번 남긴다.
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    public void SignIn(LoginResult r)
    {
        (AccessToken, RefreshToken, AaCode, AaName, EeName, Role) = (r.AccessToken, r.RefreshToken, r.AaCode, r.AaName, r.EeName, r.Role);
        Save();
    }

    public void SignOut()
    {
        (AccessToken, RefreshToken) = (null, null);
        Save();
    }
}

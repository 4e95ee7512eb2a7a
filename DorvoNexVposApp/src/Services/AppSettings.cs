using System.Text.Json;
using System.Text.Json.Serialization;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.Services;

/// <summary>This PC's settings: one JSON file in the user's config folder.</summary>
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
    /// <summary>The group of each tab (billing, terminal, history, settings): 0 = none, 1 = A, 2 = B.</summary>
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
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new()
            : new();
        settings.FilePath = path;
        if (!File.Exists(path)) settings.Save(); // The device id is kept from the first start on.
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    public void SignIn(LoginResult login)
    {
        AccessToken = login.AccessToken;
        RefreshToken = login.RefreshToken;
        AaCode = login.AaCode;
        AaName = login.AaName;
        EeName = login.EeName;
        Role = login.Role;
        Save();
    }

    public void SignOut()
    {
        AccessToken = null;
        RefreshToken = null;
        Save();
    }
}

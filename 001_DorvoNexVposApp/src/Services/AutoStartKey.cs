using Microsoft.Win32;

namespace DorvoNex.Vpos.App.Services;

/// <summary>자동 실행 — Windows 에서는 현재 사용자의 Run 키, 다른 OS 에서는 설정에만 남는다.</summary>
public static class AutoStartKey
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "DorvoNexVpos";

    public static void Apply(bool on)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(Name, $"\"{exe}\" --tray");
        else key.DeleteValue(Name, false);
    }
}

using Microsoft.Win32;

namespace DorvoNex.Vpos.App.Services;

/// <summary>Auto start: the current user's Run key on Windows; on other systems only the settings keep it.</summary>
public static class AutoStartKey
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "DorvoNexVpos";

    public static void Apply(bool on)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } executablePath) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(Name, $"\"{executablePath}\" --tray");
        else key.DeleteValue(Name, false);
    }
}

using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DorvoNex.Vpos.Core.Serial;

/// <summary>포트 열거 항목 — 이름과 선택적 설명(Windows에서는 장치 노드명).</summary>
public sealed record SerialPortInfo(string PortName, string? Description);

/// <summary>포트 열거 + 플랫폼 분기. 열거 시점의 스냅샷이며 실제 사용 가능 여부는 열 때 판단한다.</summary>
public static class SerialPortCatalog
{
    public static IReadOnlyList<SerialPortInfo> List()
    {
        // The names are case-insensitive and sorted, so a name found by both enumerations shows
        // once. Ports are listed, and later swept, in alphabetical order.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in SafeGetPortNames()) names.Add(n);
        if (OperatingSystem.IsMacOS())
        {
            // macOS에서는 SerialPort.GetPortNames()가 일부 장치를 놓치므로 /dev/cu.* 를 추가로 열거한다.
            foreach (string n in SafeEnumerateDev("cu.")) names.Add(n);
        }
        // The description lookup runs per port. Off Windows, the description is always null.
        return [.. names.Select(n => new SerialPortInfo(n, DescribeOrNull(n)))];
    }

    /// <summary>
    /// If enumeration fails, the result is an empty list, not an exception, so a sweep with null
    /// ports probes nothing.
    /// </summary>
    static string[] SafeGetPortNames() { try { return System.IO.Ports.SerialPort.GetPortNames(); } catch { return []; } }

    static IEnumerable<string> SafeEnumerateDev(string prefix)
    {
        // This returns full paths such as /dev/cu.xxx, not bare names.
        try { return Directory.Exists("/dev") ? Directory.EnumerateFiles("/dev", prefix + "*") : []; }
        catch { return []; }
    }

    // Windows: `HARDWARE\DEVICEMAP\SERIALCOMM` 레지스트리(장치 노드명 → COM 이름)를 역으로 찾아 노드명을 설명으로 쓴다.
    static string? DescribeOrNull(string portName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (k is null) return null;
            foreach (string name in k.GetValueNames())
            {
                // Registry values map a device node name to a COM name. The match is on the value,
                // and the value name becomes the description.
                if (string.Equals(k.GetValue(name) as string, portName, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFileName(name); // \Device\<Name>
            }
        }
        catch { /* 권한/손상 — 설명 없음 */ }
        return null;
    }

    /// <summary>Windows/Linux/macOS 중 하나이면 지원</summary>
    public static bool IsSupportedPlatform => OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();
    /// <summary>진단 표시용 OS 설명 + 아키텍처 라벨 (예: <c>"Darwin 25.5.0 / Arm64"</c>)</summary>
    public static string PlatformLabel => RuntimeInformation.OSDescription + " / " + RuntimeInformation.ProcessArchitecture;
}

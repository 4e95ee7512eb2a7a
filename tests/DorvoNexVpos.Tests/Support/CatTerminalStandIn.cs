/*
 * Builds a linked pty pair with socat in a fresh temp directory and can start CatTerminal.dll on
 * the far end. Dispose kills every process and deletes the directory. Test classes share one
 * instance through IClassFixture.
 */
using System.Diagnostics;

namespace DorvoNexVpos.Tests.Support;

/// <summary>A socat pty pair with the terminal stand-in on one end; <see cref="PortName"/> is the app's end.</summary>
public sealed class CatTerminalStandIn : IDisposable
{
    /// <summary>
    /// Processes are kept in start order, so Dispose can stop them in reverse: the terminal before
    /// socat.
    /// </summary>
    private readonly List<Process> _processes = [];

    public CatTerminalStandIn() : this(true) { }

    /// <summary>Without the terminal, the pair is a line that nobody answers.</summary>
    public static CatTerminalStandIn SilentLine() => new(false);

    private CatTerminalStandIn(bool withTerminal)
    {
        Dir = Directory.CreateTempSubdirectory("vpos-cat-").FullName;
        PortName = Path.Combine(Dir, "app");
        var catEnd = Path.Combine(Dir, "cat");
        // raw and echo=0 make each end pass bytes through unchanged, and link= gives the pty ends
        // fixed paths in the temp directory.
        Start("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={catEnd}");
        // WaitFor polls up to 100 times at 50 ms intervals, about five seconds, and returns
        // quietly if the condition never holds.
        WaitFor(() => File.Exists(PortName) && File.Exists(catEnd));
        if (!withTerminal) return;
        var dll = Path.Combine(AppContext.BaseDirectory, "CatTerminal.dll");
        var terminal = Start("dotnet", $"\"{dll}\" \"{catEnd}\" \"{PrintFile}\" 800", redirect: true);
        WaitFor(() => terminal.StandardOutput.ReadLine()?.StartsWith("CAT stand-in") == true);
        // Draining the rest of stdout in the background keeps a full pipe from blocking the
        // terminal process.
        _ = terminal.StandardOutput.ReadToEndAsync();
    }

    public string Dir { get; }
    public string PortName { get; }
    public string PrintFile => Path.Combine(Dir, "printed.bin");

    /// <summary>What the stand-in has printed, once it has written at least <paramref name="minBytes"/>.</summary>
    public byte[] Printed(int minBytes = 1)
    {
        WaitFor(() => File.Exists(PrintFile) && new FileInfo(PrintFile).Length >= minBytes);
        // After the wait the file is read as it stands, even if shorter than minBytes, and a
        // missing file gives an empty array.
        return File.Exists(PrintFile) ? File.ReadAllBytes(PrintFile) : [];
    }

    private Process Start(string file, string arguments, bool redirect = false)
    {
        var p = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = redirect })!;
        _processes.Add(p);
        return p;
    }

    private static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        foreach (var p in Enumerable.Reverse(_processes))
        {
            // Kill(true) also ends child processes, and an InvalidOperationException is swallowed
            // so the remaining processes are still stopped.
            try { p.Kill(true); p.WaitForExit(); } catch (InvalidOperationException) { }
        }
        Directory.Delete(Dir, true);
    }
}

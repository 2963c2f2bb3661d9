using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Vwp19Control.Tests;

/// <summary>The stand-in unit from stubs/, started once for the "unit" tests on a free port, and the
/// built program started as its users start it, under xvfb-run with a fresh HOME.</summary>
public sealed class MockUnit : IDisposable
{
    /// <summary>The address the stand-in reports to Find: tests/run gives the namespace this one.</summary>
    public const string FindIp = "10.23.0.1";
    public readonly int Port;
    public string Address => "127.0.0.1:" + Port;
    /// <summary>What the stand-in printed, a line each: every command it answered.</summary>
    public readonly List<string> Output = new();
    readonly Process process;

    public MockUnit()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { Built("stubs/MockUnit", "MockUnit"), "--port", Port.ToString(), "--ip", FindIp })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        process.BeginOutputReadLine();
        Assert.True(WaitFor(0, line => line.StartsWith("Mock unit on TCP port"), TimeSpan.FromSeconds(30)), "the mock unit started");
    }

    /// <summary>Whether a line after the first <paramref name="from"/> matches within the time given.</summary>
    public bool WaitFor(int from, Func<string, bool> match, TimeSpan limit)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < limit)
        {
            lock (Output)
                if (Output.Skip(from).Any(match)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public int Lines { get { lock (Output) return Output.Count; } }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }

    static string Root()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "Vwp19Control.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>A project's own build output, in the configuration these tests were built in.</summary>
    static string Built(string project, string name)
    {
        string config = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;
        return Path.Combine(Root(), project, "bin", config, "net10.0", name + ".dll");
    }

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vwp19-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Starts the program under xvfb-run, with HOME at a fresh folder so settings.ini starts empty.</summary>
    public static Process StartProgram(params string[] args)
    {
        string home = NewFolder();
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "-a", "-s", "-screen 0 1400x1000x24", "dotnet", Built("src", "Vwp19Control") }.Concat(args))
            start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        var program = Process.Start(start)!;
        program.OutputDataReceived += (_, _) => { };
        program.ErrorDataReceived += (_, _) => { };
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        return program;
    }

    /// <summary>Runs one of the program's own modes, which ends the program itself.</summary>
    public static void RunProgram(TimeSpan limit, params string[] args)
    {
        using var program = StartProgram(args);
        if (program.WaitForExit(limit)) return;
        program.Kill(true);
        Assert.Fail("the program did not end within " + limit);
    }
}

[CollectionDefinition("unit")]
public class UnitCollection : ICollectionFixture<MockUnit> { }

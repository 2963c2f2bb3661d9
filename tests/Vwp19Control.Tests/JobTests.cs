namespace Vwp19Control.Tests;

/// <summary>The jobs, as the built program drives them against the stand-in unit.</summary>
[Collection("unit")]
public class JobTests(MockUnit unit)
{
    [Fact]
    public void FullTestDrivesEveryPageAgainstTheUnit()
    {
        string dir = MockUnit.NewFolder();
        MockUnit.RunProgram(TimeSpan.FromMinutes(8), "--fulltest", unit.Address, dir);
        string[] results = File.ReadAllLines(Path.Combine(dir, "results.txt"));
        // On failure, the message shows only the FAIL lines and the indented lines under them.
        Assert.True(results[^1] == "ALL CHECKS PASSED", string.Join("\n", results.Where(l => l.StartsWith("FAIL") || l.StartsWith("      "))));
        // The full test also sends a command the unit rejects, and sent.txt must record it.
        Assert.Contains("SET FOO BAR", File.ReadAllLines(Path.Combine(dir, "sent.txt")));
    }

    [Fact]
    public void CheckPassesTheWallArithmetic()
    {
        string dir = MockUnit.NewFolder();
        MockUnit.RunProgram(TimeSpan.FromMinutes(3), "--check", unit.Address, Path.Combine(dir, "result.txt"));
        string[] result = File.ReadAllLines(Path.Combine(dir, "result.txt"));
        Assert.True(result[^1] == "ALL CHECKS PASSED", string.Join("\n", result));
        Assert.True(File.Exists(Path.Combine(dir, "check-wall.png")));
    }

    [Fact]
    public void ShotsPictureEveryPageAtItsTopAndEnd()
    {
        string dir = MockUnit.NewFolder();
        // This job takes the folder before the address, unlike the other jobs.
        MockUnit.RunProgram(TimeSpan.FromMinutes(3), "--shots", dir, unit.Address);
        Assert.False(File.Exists(Path.Combine(dir, "error.txt")));
        for (int page = 1; page <= 6; page++)
            foreach (string name in new[] { $"page{page}.png", $"page{page}-end.png" })
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, name)).Take(4));
    }

    [Fact]
    public void StartedWithAnAddressItConnectsAtOnce()
    {
        // Only unit lines printed after this mark count, so a connection from an earlier test is
        // not taken for this one.
        int mark = unit.Lines;
        using var program = MockUnit.StartProgram(unit.Address);
        try
        {
            Assert.True(unit.WaitFor(mark, line => line.StartsWith("-- connected from"), TimeSpan.FromSeconds(60)), "the program connected");
        }
        finally
        {
            // Kill(true) also ends child processes, so no program is left connected to the shared
            // unit.
            program.Kill(true);
            program.WaitForExit();
        }
    }

    [Fact]
    public void FindReadsTheUnitsNetworkValues()
    {
        // Find broadcasts on every interface: never on the machine's own network.
        Assert.True(Environment.GetEnvironmentVariable("VWP19_NETNS") == "1", "run through tests/run, in a network namespace of its own");
        DiscoveredDevice found = Assert.Single(Discovery.Search(1500));
        // The unit reports a fixed hardware address and mask, DHCP off, and a gateway made of the
        // address's first three numbers followed by 1.
        Assert.Equal((MockUnit.FindIp, "02-00-5E-10-20-30", false, "255.255.255.0", "10.23.0.1"), (found.Ip, found.Mac, found.Dhcp, found.Mask, found.Gateway));

        using var client = new TelnetClient();
        client.Connect("127.0.0.1", unit.Port, 4000);
        try
        {
            // DHCP chosen with SET NET DHC is only pending in the unit, so Find shows it only
            // after the reboot.
            Assert.Equal(CommandResult.Ok, TelnetClientTests.Run(client, Api.NetworkDhcp()));
            Assert.Equal(CommandResult.Ok, TelnetClientTests.Run(client, Api.Reboot));
            Assert.True(Assert.Single(Discovery.Search(1500)).Dhcp);
        }
        finally
        {
            // The factory reset turns DHCP off and puts the starting address back, so later tests
            // find the unit as it started.
            TelnetClientTests.Run(client, Api.FactoryReset);
        }
    }

    [Fact]
    public void TelnetClientTellsSuccessFromFailed()
    {
        using var client = new TelnetClient();
        client.Connect("127.0.0.1", unit.Port, 4000);
        // The unit accepts video source 2 (its range is 1 to 6) and fails a command it has no rule
        // for.
        Assert.Equal(CommandResult.Success, TelnetClientTests.Run(client, "SET VID SRC 2"));
        Assert.Equal(CommandResult.Failed, TelnetClientTests.Run(client, "SET FOO BAR"));
    }
}

/*
 * Checks the pure rules in Api, WindowEditor and Settings with fixed inputs and their exact
 * expected outputs. The Settings tests point XDG_CONFIG_HOME at a fresh folder and restore the old
 * value afterwards, because the variable is shared by the whole process.
 */
namespace Vwp19Control.Tests;

/// <summary>The rules the jobs rest on: command text, addresses, the wall's arithmetic and the
/// settings file.</summary>
public class RulesTests
{
    [Fact]
    public void CommandsAreTidiedAndARotationRecallWaitsLonger()
    {
        // Words are split on runs of spaces and tabs, upper-cased and joined by single spaces, and
        // blanks alone give an empty string.
        Assert.Equal("SET OUT FLP 1 OFF", Api.Normalize("  set out \t flp 1   off "));
        Assert.Equal("", Api.Normalize(" \t "));
        // A rotation preset recall is recognised after the same tidying and gets 20 s. Other
        // commands, even other ROT ones, get the default.
        Assert.Equal(20000, Api.TimeoutFor("set rot  lod 3"));
        Assert.Equal(Api.DefaultTimeoutMs, Api.TimeoutFor("SET ROT LAY 3"));
    }

    [Fact]
    public void AddressesAreCheckedAndGivenTheirGateway()
    {
        // Spaces around the address and leading zeros are accepted. A sign, an empty or four-digit
        // number, a value over 255, a count other than four, an empty string and null are not.
        Assert.True(Api.IsValidIPv4(" 192.168.010.7 "));
        foreach (string bad in new[] { "256.1.1.1", "1.2.3", "1.2.3.4.5", "+1.2.3.4", "1..3.4", "1234.1.1.1", "" })
            Assert.False(Api.IsValidIPv4(bad), bad);
        Assert.False(Api.IsValidIPv4(null!));
        // The gateway is the first three numbers without their leading zeros, followed by 1, and
        // an address that is not valid gives an empty string.
        Assert.Equal("10.1.2.1", Api.GatewayFor("010.1.2.99"));
        Assert.Equal("", Api.GatewayFor("10.1.2"));
    }

    [Fact]
    public void CommandsCarryTheCodeAtTheIndexAndAnEvenX()
    {
        // Output 0 is written as ALL, and the second number picks the code by index, so 2 gives
        // RGB444. Index 3 lies past the end of the tone list and throws.
        Assert.Equal("SET OUT CLR ALL RGB444", Api.SetColorSpace(0, 2));
        Assert.Equal("SET OUT GAM 4 0.5", Api.SetGamma(4, 3));
        Assert.Equal("SET EDI TYP 2 4K", Api.SetEdid(2, 1));
        Assert.Throws<IndexOutOfRangeException>(() => Api.SetTone(1, 3));
        // EvenX rounds down to an even number, so -3 becomes -4, not -2. In window commands only x
        // is evened: the width 641 stays as it is, and 11 becomes 10.
        Assert.Equal(640, Api.EvenX(641));
        Assert.Equal(-4, Api.EvenX(-3));
        Assert.Equal("SET WAL WIN 2 640 -3 641 360", Api.SetWallWindow(2, 641, -3, 641, 360));
        Assert.Equal("SET ROT ANY 6 10 0 640 540 45", Api.SetRotationWindow(6, 11, 0, 640, 540, 45));
    }

    [Fact]
    public void AnArrangementFindsItsLayoutButNotFull()
    {
        // Layouts are found by columns and rows; 3 x 4 has no entry and gives -1.
        Assert.Equal(0, Api.FindWallLayout(1, 1));
        Assert.Equal("3X2", Api.WallLayouts[Api.FindWallLayout(3, 2)].Code);
        Assert.Equal(-1, Api.FindWallLayout(3, 4));
    }

    [Fact]
    public void TheBezelIsWorkedBackFromAWindowsSize()
    {
        // Three windows of 620 leave 60 of 1920 for two gaps and give 29. A window too wide for
        // its share gives 0, a very narrow one gives 200, and a single column gives 0.
        Assert.Equal(29, Api.BezelOf(1920, 3, 620, 200));
        Assert.Equal(0, Api.BezelOf(1920, 3, 700, 200));
        Assert.Equal(200, Api.BezelOf(1920, 3, 100, 200));
        Assert.Equal(0, Api.BezelOf(1920, 1, 500, 200));
    }

    [Fact]
    public void TheGridCoversThePictureAndWrapsExtraWindows()
    {
        // 1920 does not divide evenly by 7, yet the seven widths still add up to 1920. The eighth
        // window wraps back to the first column.
        Win[] grid = WindowEditor.Grid(9, 7, 1, 1920, 1080);
        Assert.Equal(1920, grid.Take(7).Sum(w => w.W));
        Assert.Equal(1920, grid[6].X + grid[6].W);
        Assert.Equal((grid[0].X, grid[0].W), (grid[7].X, grid[7].W));

        // With a 40 bezel, each width is (1920 - 2*40)/3 rounded down to 613, and each column
        // starts 613 + 40 = 653 after the one before. Rows are (1080 - 20)/2 = 530 high, so the
        // second row starts at 550.
        Win[] bezel = WindowEditor.GridWithBezel(9, 3, 2, 1920, 1080, 40, 20);
        Assert.Equal(new[] { 0, 653, 1306 }, bezel.Take(3).Select(w => w.X));
        Assert.Equal((613, 530, 550), (bezel[0].W, bezel[0].H, bezel[3].Y));
        Assert.Equal(bezel[0].X, bezel[6].X);
    }

    [Fact]
    public void SavedWindowsAreReadBackEntryByEntry()
    {
        // One entry where two are asked for gives null for the whole list.
        Assert.Null(WindowEditor.ParseWindows("0,0,640,360", 2));
        // Entries are X,Y,W,H with an optional angle that defaults to 0. A zero width, an angle
        // that is not a number or too few fields makes only that entry null.
        Win?[] wins = WindowEditor.ParseWindows("0,0,640,360;10,20,30,40,45;1,2,0,4;1,2,3,4,x;1,2,3", 5);
        Assert.Equal((0, 0, 640, 360, 0), (wins[0]!.X, wins[0]!.Y, wins[0]!.W, wins[0]!.H, wins[0]!.Angle));
        Assert.Equal(45, wins[1]!.Angle);
        Assert.Equal(new Win?[] { null, null, null }, wins.Skip(2));
    }

    [Fact]
    public void TheSettingsFileIsMovedFromTheOldFolderAndReadBack()
    {
        string config = MockUnit.NewFolder();
        string? was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // The old folder is a single folder whose name holds a backslash. Reading the settings
            // moves the file into two nested folders and removes the old folder.
            string old = Path.Combine(config, "CALVODEX\\VWP19 Control");
            Directory.CreateDirectory(old);
            // Keys match regardless of case and a later duplicate wins. A value is cut only at its
            // first =, so Note keeps a=b.
            File.WriteAllLines(Path.Combine(old, "settings.ini"), new[] { "Host=10.0.0.5:2323", "Note=a=b", "=no key", "host=10.0.0.6" });
            var settings = new Settings();
            Assert.False(Directory.Exists(old));
            Assert.True(File.Exists(Path.Combine(config, "CALVODEX", "VWP19 Control", "settings.ini")));
            Assert.Equal(("10.0.0.6", "a=b", 7), (settings.Get("HOST", ""), settings.Get("note", ""), settings.GetInt("Missing", 7)));

            // CR and LF each become a space when saved, and setting one entry keeps the others in
            // the file.
            settings.Set("Name", "two\r\nlines");
            var again = new Settings();
            Assert.Equal("two  lines", again.Get("name", ""));
            Assert.Equal("a=b", again.Get("Note", ""));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was);
        }
    }

    [Fact]
    public void TheSettingsFileIsWrittenUnderAConfigFolderThatDidNotExist()
    {
        string config = Path.Combine(MockUnit.NewFolder(), ".config");
        string? was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // Setting a value creates the missing folders and writes a file holding just that
            // entry.
            new Settings().Set("OutputName3", "Lobby");
            Assert.Equal(new[] { "OutputName3=Lobby" }, File.ReadAllLines(Path.Combine(config, "CALVODEX", "VWP19 Control", "settings.ini")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was);
        }
    }
}

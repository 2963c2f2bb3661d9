/*
 * Drives the app's own MainForm the way a user would, page by page, and checks every line the
 * device connection reports as sent against the line the step expects. Run hooks the connection's
 * LineSent and PendingChanged events, then hands over to Body. Body walks the sections in a fixed
 * order and leans on Do and Answer for each step: Do records the lines a single action causes, and
 * Answer presses a button in whichever dialog that action opened. Check, Same and Note append to a
 * shared log, and Run writes that log and the full record of sent lines to files when Body ends or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace Vwp19Control;

// The whole desktop program against a unit: the mock, or a real unit at the address given.
// Every page is visited and what each control puts on the wire is checked.
// Each dialog that opens is answered with the button the step names.
// On a real unit the steps whose effect cannot be put back are left out. A picture of the wall
// is saved after each step.
// Writes results.txt and sent.txt into the folder (it overwrites them).

internal static class FullTest
{
    /// <summary>
    /// Every line the device connection reports as sent, in order, for the whole run. It is locked
    /// at each access, because LineSent adds to it while the steps read from it.
    /// </summary>
    static readonly List<string> sent = new();
    /// <summary>
    /// The report lines, written out as results.txt when the run ends: headings, ok and FAIL
    /// results, and indented notes.
    /// </summary>
    static readonly List<string> log = new();
    static MainForm form = null!;
    static string folder = "";
    /// <summary>
    /// True when the run is against a real unit. It turns picture taking on and leaves out the
    /// steps whose effect cannot be undone.
    /// </summary>
    static bool hw;
    /// <summary>
    /// The count of commands the connection still has queued or waiting for an answer, as last
    /// reported by PendingChanged. Idle polls it from the test's loop.
    /// </summary>
    static volatile int pending;
    static int failures;
    /// <summary>
    /// The running picture number, which gives each saved picture a two-digit prefix in the order
    /// the pictures were taken.
    /// </summary>
    static int shot;
    const string SnapScript = "C:\\!Prog\\vp-series-control\\tools\\wall_snapshot.ps1";

    /// <summary>
    /// Every logical descendant of root of type T, in tree order. Btn and ChipOf use First, so a
    /// missing control throws, and Run's catch turns that into a 'the test stopped' failure.
    /// </summary>
    static IEnumerable<T> All<T>(ILogical root) where T : class => root.GetLogicalDescendants().OfType<T>();

    static PillButton Btn(ILogical root, string text) => All<PillButton>(root).First(b => b.Text == text);

    static Chip ChipOf(ILogical root, string text) => All<Chip>(root).First(c => c.Text == text);

    static void Check(bool ok, string what)
    {
        // Both prefixes are six characters wide, so results line up with the notes that Note
        // indents by the same width.
        log.Add((ok ? "ok    " : "FAIL  ") + what);
        if (!ok)
        {
            failures++;
        }
    }

    static void Note(string text) => log.Add("      " + text);

    static void Section(string text)
    {
        log.Add("");
        log.Add("== " + text);
    }

    /// <summary>
    /// Returns once the pending count has read zero on four checks in a row, 100 ms apart, so it
    /// waits at least 400 ms. A nonzero reading starts the count again. After 900 checks, about 90
    /// s, it returns anyway and raises no failure of its own.
    /// </summary>
    static async Task Idle()
    {
        int quiet = 0;
        for (int i = 0; i < 900 && quiet < 4; i++)
        {
            await Task.Delay(100);
            quiet = pending == 0 ? quiet + 1 : 0;
        }
    }

    /// <summary>
    /// Returns only the lines sent after act started: it records the list length, runs act, waits
    /// 200 ms plus waitMs, waits for the queue to drain, and then copies the tail. Any line that
    /// arrives after this returns counts toward the next step instead.
    /// </summary>
    static async Task<List<string>> Do(Action act, int waitMs = 0)
    {
        int mark;
        lock (sent)
        {
            mark = sent.Count;
        }
        act();
        await Task.Delay(200 + waitMs);
        await Idle();
        lock (sent)
        {
            return sent.GetRange(mark, sent.Count - mark);
        }
    }

    static void Same(string what, List<string> got, params string[] expected)
    {
        // Passes only when the lengths match and every line is equal in the same position. An
        // empty expected list therefore means the step must have sent nothing.
        bool same = got.Count == expected.Length;
        for (int i = 0; same && i < expected.Length; i++)
        {
            same = got[i] == expected[i];
        }
        // The log line names one expected line in full, says 'nothing sent' for none, or gives the
        // count and the first line when there are several. Both lists appear in full only when the
        // check fails.
        Check(same, what + (expected.Length == 1 ? "  ->  " + expected[0]
                          : expected.Length == 0 ? "  ->  nothing sent"
                          : "  ->  " + expected.Length + " lines, " + expected[0] + " ..."));
        if (!same)
        {
            Note("expected: " + string.Join(" | ", expected));
            Note("sent:     " + string.Join(" | ", got));
        }
    }

    /// <summary>
    /// Window numbers on the wire are 1-based: wins[0] is sent as window 1. count can be smaller
    /// than wins.Length. For example, a 2x2 grid built for nine windows sends only its first four.
    /// </summary>
    static string[] WinLines(Win[] wins, int count)
    {
        string[] lines = new string[count];
        for (int i = 0; i < count; i++)
        {
            lines[i] = Api.SetWallWindow(i + 1, wins[i].X, wins[i].Y, wins[i].W, wins[i].H);
        }
        return lines;
    }

    // A layout tile's lines: its layout, then the windows it shows once the unit has settled.
    static string[] LayoutThenWindows(WallLayout l, int sw, int sh)
    {
        // For a 2x2 layout this gives six lines: the layout command with the layout's code, then
        // four window commands built from the layout's grid at the current source size.
        List<string> lines = new() { "SET WAL LAY " + l.Code };
        lines.AddRange(WinLines(WindowEditor.Grid(Api.WallWindows, l.Cols, l.Rows, sw, sh), l.Cols * l.Rows));
        return lines.ToArray();
    }

    /// <summary>
    /// The given line, followed by the 3x3 layout command and its nine windows, for eleven lines in
    /// all. Passing "" and slicing from index 1 gives the 3x3 lines alone.
    /// </summary>
    static string[] ResThenWall(string res, int sw, int sh)
        => LayoutThenWindows(Api.WallLayouts[Api.FindWallLayout(3, 3)], sw, sh).Prepend(res).ToArray();

    // The dialog window that is not the main one and is on screen right now, if any.
    static Window? Dialog()
        => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows
            .LastOrDefault(w => !ReferenceEquals(w, form) && w.IsVisible);

    // Waits for a dialog to open, optionally fills it in first, and presses the button that names
    // it. Every confirmation gets the answer that leads to the thing being tested.
    static async Task<bool> Answer(string button, Action<Window>? fill = null)
    {
        // Polls for up to 4 s, 40 checks 100 ms apart, for a dialog to appear.
        Window? dialog = null;
        for (int i = 0; i < 40 && dialog == null; i++)
        {
            await Task.Delay(100);
            dialog = Dialog();
        }
        if (dialog == null)
        {
            Check(false, "a question window opened (wanted to press " + button + ")");
            return false;
        }
        // The short pauses before and after fill give the dialog time to lay out its controls and
        // to react to the values typed in, for example by enabling its button.
        await Task.Delay(150);
        fill?.Invoke(dialog);
        await Task.Delay(100);
        // Only buttons inside the dialog are searched, so a button on the main form with the same
        // text is never pressed by mistake.
        PillButton? pressed = All<PillButton>(dialog).FirstOrDefault(b => b.Text == button);
        if (pressed == null || !pressed.IsEnabled)
        {
            Check(false, "the question window has an enabled " + button + " button");
            // A dialog with no usable button is closed, so it does not stay open over the steps
            // that follow.
            dialog.Close();
            return false;
        }
        pressed.RaiseClick();
        // Waits up to 3 s for the dialog to go. A second question that opens right after it, as
        // the reboot question after writing network settings, is found by a fresh Answer call.
        for (int i = 0; i < 30 && Dialog() != null; i++)
        {
            await Task.Delay(100);
        }
        return true;
    }

    // A picture of what the wall shows, taken by a PowerShell script, on a real unit only.
    static async Task Snap(string name)
    {
        // On the mock there is no wall to photograph, so no picture is taken and shot is not
        // advanced.
        if (!hw)
        {
            return;
        }
        // A 2.5 s pause comes before each picture.
        await Task.Delay(2500);
        // The first picture of a run is named 01-start.png, because Snap("start") is the first
        // call that gets this far.
        string path = Path.Combine(folder, (++shot).ToString("00") + "-" + name + ".png");
        await Task.Run(() =>
        {
            try
            {
                // The script path and the output path go in through ArgumentList, so each one
                // reaches PowerShell as a single argument even when it contains spaces.
                ProcessStartInfo start = new("powershell.exe") { CreateNoWindow = true, UseShellExecute = false };
                foreach (string arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", SnapScript, path })
                {
                    start.ArgumentList.Add(arg);
                }
                using Process p = Process.Start(start)!;
                // Waits up to 45 s. A script that cannot start, or that throws, is ignored here.
                // The outcome shows only in the note below, which checks whether the file exists.
                p.WaitForExit(45000);
            }
            catch
            {
            }
        });
        Note("picture: " + Path.GetFileName(path) + (File.Exists(path) ? "" : "  (NOT SAVED)"));
    }

    /// <summary>
    /// async void, so the caller does not wait for it. Every exception from Body is caught below,
    /// so the report and the sent-line file are still written and the form is still closed however
    /// the run ends.
    /// </summary>
    public static async void Run(MainForm f, string address, string outFolder, bool hardware)
    {
        form = f;
        folder = outFolder;
        hw = hardware;
        // The output folder is created if it does not exist, so the two files can be written into
        // it at the end.
        Directory.CreateDirectory(folder);
        try
        {
            // Subscribes before Body makes its first connection, so the record holds every line
            // the run causes, including the one from the final disconnect.
            form.Device.LineSent += line =>
            {
                lock (sent)
                {
                    sent.Add(line);
                }
            };
            form.Device.PendingChanged += n => pending = n;

            // Any exception in here, such as a control that Btn or ChipOf cannot find, ends the
            // remaining steps. It counts as one failure.
            await Body(address);
        }
        catch (Exception ex)
        {
            log.Add("FAIL  the test stopped: " + ex);
            failures++;
        }
        log.Add("");
        log.Add(failures == 0 ? "ALL CHECKS PASSED" : failures + " CHECK(S) FAILED");
        // Both files are overwritten on every run. results.txt ends with the pass or fail total,
        // and sent.txt holds every line in the order it was sent.
        File.WriteAllLines(Path.Combine(folder, "results.txt"), log.ToArray());
        lock (sent)
        {
            File.WriteAllLines(Path.Combine(folder, "sent.txt"), sent.ToArray());
        }
        form.Close();
    }

    private static async Task Body(string address)
    {
        // Read once here. Most expected window lines are computed from these values, and the
        // mock-only source resolution step puts the size back to them before it ends.
        int sw = form.SourceWidth;
        int sh = form.SourceHeight;
        // Read before any step changes the routing, so the routing step can put it back.
        string routeAtStart = form.Settings.Get("WallRoute", "1,2,3,4,5,6,7,8,9");
        // The wall page and its window editor are used again long after the wall sections, by the
        // output panel and Finish steps.
        WallPage wall = form.PageOf<WallPage>();
        WindowEditor editor = wall.Editor;
        // Tiles are expected in the same order as Api.WallLayouts. The last tile is the custom
        // one, and tiles[0] is the 1x1 layout, as the Finish step relies on.
        List<Tile> tiles = All<Tile>(wall).ToList();

        log.Add((hw ? "Real unit " : "Mock unit ") + address + ", source " + sw + " x " + sh + ", "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

        // ---------------------------------------------------------------- connection page
        Section("Connection");
        form.ShowPage(0);
        await Task.Delay(400);

        // Before any connection, a tile click must send nothing at all; Same with no expected
        // lines checks for an empty result.
        Same("choosing a layout while not connected", await Do(() => tiles[0].RaiseClick()));
        Check(form.StatusText.StartsWith("Not connected", StringComparison.Ordinal),
              "and the status line says to connect first");

        if (!hw)
        {
            // Mock only: connects to a local address where nothing is listening and allows 6 s for
            // the attempt to fail and the status line to report it.
            form.ConnectTo("127.0.0.1:2399");
            await Task.Delay(6000);
            Check(!form.Device.IsConnected && form.StatusText.StartsWith("Could not connect", StringComparison.Ordinal),
                  "an address nothing answers on reports 'Could not connect' (" + form.StatusText + ")");
        }

        form.ConnectTo(address);
        // Polls for up to 6 s for the real connection. If it never connects, Body returns, and Run
        // still writes both files.
        for (int i = 0; i < 60 && !form.Device.IsConnected; i++)
        {
            await Task.Delay(100);
        }
        Check(form.Device.IsConnected, "connected to " + address);
        if (!form.Device.IsConnected)
        {
            return;
        }
        await Snap("start");

        // ---------------------------------------------------------------- Video Wall: layouts
        Section("Video Wall: layouts");
        // One step per layout the Api knows, with tiles[i] taken to be the tile for
        // Api.WallLayouts[i].
        for (int i = 0; i < Api.WallLayouts.Length; i++)
        {
            WallLayout l = Api.WallLayouts[i];
            // The lambda captures the loop variable i. This works only because Do runs the action
            // before its first await, while i still holds this iteration's value. The same holds
            // for k in the picture settings sweep, and for p in the EDID sweep.
            // On a real unit each tile waits 3500 ms, so its windows, which follow once the unit has
            // settled, are checked with it and none goes out during the next tile. On the mock the
            // next click drops the held windows.
            List<string> got = await Do(() => tiles[i].RaiseClick(), hw ? 3500 : 200);
            Same("layout tile " + l.Label, got, hw ? LayoutThenWindows(l, sw, sh) : new[] { "SET WAL LAY " + l.Code });
            // Besides the lines sent, the tile must be shown as selected, and the editor canvas
            // must switch to the layout's grid with exactly columns times rows windows.
            Check(tiles[i].Selected && wall.Editor.Canvas.GridCols == l.Cols && wall.Editor.Canvas.GridRows == l.Rows
                  && wall.Editor.Canvas.Windows.Length == l.Cols * l.Rows,
                  "  the tile is marked and Crop & position shows " + l.Cols + " x " + l.Rows);
            await Snap("wall-" + l.Code);
        }
        // Checked on the state the final tile of the sweep leaves.
        Check(!editor.BezelX.IsEnabled && !editor.BezelY.IsEnabled,
              "in a layout with one window the bezel sliders are switched off");

        // ---------------------------------------------------------------- Video Wall: custom layout
        Section("Video Wall: custom layout");
        // The custom tile opens a dialog instead of sending anything, so it is polled for here for
        // up to 3 s rather than run through Do.
        tiles[tiles.Count - 1].RaiseClick();
        Window? dialog = null;
        for (int i = 0; i < 30 && dialog == null; i++)
        {
            await Task.Delay(100);
            dialog = Dialog();
        }
        if (dialog != null)
        {
            List<NumberBox> boxes = All<NumberBox>(dialog).ToList();
            // The first box is taken as columns and the second as rows. Five by two makes ten
            // displays, so Apply is expected to stay disabled, and Cancel closes the dialog
            // without sending.
            boxes[0].Value = 5;
            boxes[1].Value = 2;
            await Task.Delay(150);
            Check(!Btn(dialog, "Apply").IsEnabled, "custom 5 x 2 (ten displays) cannot be applied");
            Btn(dialog, "Cancel").RaiseClick();
            await Task.Delay(400);
        }
        else
        {
            Check(false, "the custom layout window opened");
        }

        // The click only opens the dialog. The lines come from Apply, so this Do result is dropped
        // and the sent record is read directly after the wait.
        await Do(() => tiles[^1].RaiseClick());
        await Answer("Apply", d => { var b = All<NumberBox>(d).ToList(); b[0].Value = 5; b[1].Value = 1; });
        // Do with an empty action is used just to wait: 200 ms plus 4500 ms, and then until the
        // queue is empty.
        await Do(() => { }, 4500);
        List<string> gotC;
        lock (sent)
        {
            // Takes the last ten lines sent, or all of them if fewer than ten were sent: the
            // layout command followed by the nine window commands.
            gotC = sent.GetRange(sent.Count - Math.Min(10, sent.Count), Math.Min(10, sent.Count));
        }
        List<string> expectedC = new() { "SET WAL LAY 3X3" };
        // The expected windows come from a five-column, one-row grid over nine windows. Exactly
        // nine window lines follow the 3X3 layout command.
        expectedC.AddRange(WinLines(WindowEditor.Grid(9, 5, 1, sw, sh), 9));
        Same("custom 5 x 1 is the 3X3 layout plus all nine windows", gotC, expectedC.ToArray());
        Check(tiles[^1].Selected && tiles[^1].Text == "Custom 5x1",
              "  the custom tile is marked and reads 'Custom 5x1' (" + tiles[^1].Text + ")");
        await Snap("wall-custom-5x1");

        // A custom size the unit already has is the same thing as choosing that tile, so it is sent
        // as a plain layout command, and its windows follow once the unit has settled.
        await Do(() => tiles[^1].RaiseClick());
        await Answer("Apply", d => { var b = All<NumberBox>(d).ToList(); b[0].Value = 2; b[1].Value = 2; });
        await Do(() => { }, 400);
        List<string> gotD;
        lock (sent)
        {
            // Only the final line is compared, since a known size must go out as the plain 2X2
            // layout command.
            gotD = sent.GetRange(sent.Count - 1, 1);
        }
        Same("custom 2 x 2 is a layout the unit has, so it is simply selected", gotD, "SET WAL LAY 2X2");
        // The 3.5 s pause lets the windows that follow the layout go out before the crop section
        // starts counting lines.
        await Task.Delay(3500);
        await Snap("wall-2X2");

        // ---------------------------------------------------------------- Video Wall: cropping and position
        Section("Video Wall: Crop & position (on 2x2)");
        // A 2x2 grid built for nine windows. Only its first four entries are used from here on, as
        // windows 1 to 4.
        Win[] g22 = WindowEditor.Grid(9, 2, 2, sw, sh);
        List<NumberBox> nums = All<NumberBox>(editor).ToList();
        // The editor's boxes run X, Y, W, H, and on the rotation editor the angle comes at index 4.
        NumberBox nx = nums[0];
        NumberBox nw = nums[2];
        // The first check box in the editor, the one the steps below treat as 'Send changes
        // immediately'.
        CheckBox enable = All<CheckBox>(editor).First();

        ChipOf(editor, "1").RaiseClick();
        // The 800 ms extra wait covers the delay before a typed value is sent. Window 1 sits in
        // the top left corner, so its X and Y are 0 and only the width changes.
        Same("typing a width for window 1 sends it after a moment", await Do(() => nw.Value = g22[0].W - 100, 800),
             Api.SetWallWindow(1, 0, 0, g22[0].W - 100, g22[0].H));
        await Snap("crop-window1-narrow");

        // An X equal to the source width puts the window's whole width beyond the picture, so
        // nothing is sent and the status line gives the reason.
        Same("a window that runs past the picture's edge is not sent", await Do(() => nx.Value = sw, 800));
        Check(form.StatusText.Contains("runs past the edge"),
              "  and the status line says why (" + form.StatusText + ")");

        // Width and height keep the narrowed values from the earlier step, so the line sent
        // matches the one from that step.
        Same("putting X back sends the window again", await Do(() => nx.Value = 0, 800), Api.SetWallWindow(1, 0, 0, g22[0].W - 100, g22[0].H));

        ChipOf(editor, "2").RaiseClick();
        await Task.Delay(100);
        // Chip 2 selects index 1 on the canvas. The X and W boxes must then show the grid values
        // for window 2.
        Check(editor.Canvas.Selected == 1 && nums[0].Value == g22[1].X && nums[2].Value == g22[1].W,
              "window chip 2 selects window 2 and shows its numbers");

        Same("Send window", await Do(() => Btn(editor, "Send window").RaiseClick()),
             Api.SetWallWindow(2, g22[1].X, g22[1].Y, g22[1].W, g22[1].H));
        List<string> sentAll = await Do(() => Btn(editor, "Send all").RaiseClick());
        // Send all sends the editor's current windows, so window 1 keeps its narrowed width while
        // window 4 still matches the plain grid.
        Check(sentAll.Count == 4 && sentAll[0] == Api.SetWallWindow(1, 0, 0, g22[0].W - 100, g22[0].H)
              && sentAll[3] == WinLines(g22, 4)[3],
              "Send all sends the four windows of the layout (" + sentAll.Count + " lines)");
        Same("Fit to layout resets and sends the four windows", await Do(() => Btn(editor, "Fit to layout").RaiseClick()),
             WinLines(g22, 4));
        await Snap("crop-fit-to-layout");

        // With sending on change switched off, the width edit has to wait for Send window. Sending
        // on change is switched back on afterward so the later steps behave as before.
        enable.IsChecked = false;
        Same("with 'Send changes immediately' off, typing sends nothing", await Do(() => nw.Value = g22[1].W - 120, 800));
        Same("  until Send window is pressed", await Do(() => Btn(editor, "Send window").RaiseClick()),
             Api.SetWallWindow(2, g22[1].X, g22[1].Y, g22[1].W - 120, g22[1].H));
        enable.IsChecked = true;
        Same("Fit to layout again", await Do(() => Btn(editor, "Fit to layout").RaiseClick()), WinLines(g22, 4));

        // ---------------------------------------------------------------- Video Wall: bezels
        Section("Video Wall: bezel adjustment (on 2x2)");
        // Both bezel values are clipped to the sliders' maximums, which depend on the source size.
        // Commit is what sends; setting Value alone does not.
        int bx = Math.Min(40, editor.BezelX.Maximum);
        int by = Math.Min(20, editor.BezelY.Maximum);
        Same("side bezel " + bx + " px, all outputs", await Do(() => { editor.BezelX.Value = bx; editor.BezelX.Commit(); }),
             WinLines(WindowEditor.GridWithBezel(9, 2, 2, sw, sh, bx, 0), 4));
        await Snap("bezel-side-" + bx);

        ChipOf(editor, "Only window 2").RaiseClick();
        // With the scope chip on 'Only window 2', committing the top/bottom bezel must send one
        // line, for window 2 alone.
        List<string> gotY = await Do(() => { editor.BezelY.Value = by; editor.BezelY.Commit(); });
        // Window 2's expected position uses both bx and by, because the side bezel from the step
        // before is still set.
        Win e = WindowEditor.GridWithBezel(9, 2, 2, sw, sh, bx, by)[1];
        Same("top/bottom bezel " + by + " px, only window 2", gotY,
             Api.SetWallWindow(2, e.X, e.Y, e.W, e.H));

        ChipOf(editor, "All outputs").RaiseClick();
        // Y is set to 0 without a commit; the X commit then sends all four windows with both
        // bezels at zero, which is the plain grid again.
        Same("bezels back to 0, all outputs", await Do(() => { editor.BezelY.Value = 0; editor.BezelX.Value = 0; editor.BezelX.Commit(); }),
             WinLines(g22, 4));

        // a bezel that would put a window on an odd X sends the even X just below it
        Win ev = WindowEditor.GridWithBezel(9, 2, 2, sw, sh, 2, 0)[1];
        List<string> gotB = await Do(() => { editor.BezelX.Value = 2; editor.BezelX.Commit(); });
        // gotB[1] is the line for window 2, since all four windows are sent in order.
        Check(ev.X % 2 == 1 && gotB.Count == 4 && gotB[1] == "SET WAL WIN 2 " + (ev.X - 1) + " 0 " + ev.W + " " + ev.H,
              "a bezel that would put window 2 on X " + ev.X + " sends X " + (ev.X - 1) + " ("
              + (gotB.Count > 1 ? gotB[1] : "nothing") + ")");
        Check(editor.Windows[1].X == ev.X - 1, "  and the editor shows the even X");
        Same("bezel back to 0 again", await Do(() => { editor.BezelX.Value = 0; editor.BezelX.Commit(); }), WinLines(g22, 4));
        await Snap("bezel-zero");

        // ---------------------------------------------------------------- Video Wall: source resolution
        if (!hw)
        {
        // Mock only: the source size is switched to the other of 1920 x 1080 and 3840 x 2160, to a
        // typed size, and back again.
        Section("Video Wall: source resolution");
        Combo src = All<Combo>(editor).First();
        List<string> sizes = src.ItemsSource!.Cast<string>().ToList();
        string original = sw + " x " + sh;
        string other = original == "1920 x 1080" ? "3840 x 2160" : "1920 x 1080";
        int W = other == "1920 x 1080" ? 1920 : 3840;
        int H = other == "1920 x 1080" ? 1080 : 2160;

        Same("source " + other + " rescales the windows and sends them", await Do(() => src.SelectedIndex = sizes.IndexOf(other), 300),
             WinLines(WindowEditor.Grid(9, 2, 2, W, H), 4));
        // The app's source width and the bezel slider's maximum must both follow the new size.
        Check(form.SourceWidth == W && editor.BezelX.Maximum == Api.MaxSideBezel(W),
              "  the app and the bezel slider follow the new size");

        // The combo and its list are read again after the change, since the typed size must appear
        // in them afterwards.
        src = All<Combo>(editor).First();
        sizes = src.ItemsSource!.Cast<string>().ToList();
        // The last item in the list is 'Other...'. Choosing it opens a dialog where a size is
        // typed, and the resulting lines are read after the dialog is answered.
        await Do(() => src.SelectedIndex = sizes.Count - 1);
        await Answer("OK", d => All<TextBox>(d).First().Text = "2560 x 1440");
        await Do(() => { }, 500);
        List<string> gotO;
        lock (sent)
        {
            // The last four lines are the 2x2 windows rescaled to the typed size.
            gotO = sent.GetRange(sent.Count - 4, 4);
        }
        Same("'Other...' with 2560 x 1440", gotO, WinLines(WindowEditor.Grid(9, 2, 2, 2560, 1440), 4));
        sizes = src.ItemsSource!.Cast<string>().ToList();
        Check(sizes.Contains("2560 x 1440"), "  the typed size is now in the list");
        Same("back to " + original, await Do(() => src.SelectedIndex = sizes.IndexOf(original), 300), WinLines(g22, 4));

        sizes = src.ItemsSource!.Cast<string>().ToList();
        int mark;
        lock (sent)
        {
            mark = sent.Count;
        }
        // Set directly rather than through Do, because Answer has to catch the dialog the
        // selection opens. The sent count taken before is compared afterward.
        src.SelectedIndex = sizes.Count - 1;
        await Answer("Cancel");
        await Task.Delay(300);
        lock (sent)
        {
            // After Cancel, nothing may have been sent, and the combo must show the size that was
            // chosen before 'Other...'.
            Check(sent.Count == mark && (string?)src.SelectedItem == original,
                  "'Other...' then Cancel changes nothing and the list shows " + original + " again");
        }
        }

        // ---------------------------------------------------------------- Video Wall: routing
        Section("Video Wall: output routing (on 3x3)");
        // FindWallLayout returns the tile index for a given column and row count. Its nine windows
        // follow once the unit has settled: ResThenWall's lines after the resolution.
        Same("layout 3x3", await Do(() => tiles[Api.FindWallLayout(3, 3)].RaiseClick(), 3500), ResThenWall("", sw, sh)[1..]);
        await Snap("route-before");

        // The routing card is the one containing an 'Apply routing' button. Its dropdowns, taken
        // in tree order, stand for outputs 1 to 9.
        Card routing = All<Card>(wall).First(c => All<PillButton>(c).Any(b => b.Text == "Apply routing"));
        List<Combo> routeBoxes = All<Combo>(routing).ToList();
        Check(routeBoxes.Count == 9 && routeBoxes[0].ItemsSource!.Cast<string>().First() == "HDMI Output Port 1",
              "nine dropdowns offering 'HDMI Output Port 1' to 9");

        // 'In order' only sets the dropdowns; nothing goes out until Apply routing is pressed.
        Same("In order alone sends nothing", await Do(() => Btn(routing, "In order").RaiseClick()));
        Same("Apply routing, in order", await Do(() => Btn(routing, "Apply routing").RaiseClick()),
             "SET WAL RTE 1 2 3 4 5 6 7 8 9");
        await Snap("route-in-order");

        // Index 8 is output 9 and index 0 is output 1, so swapping them gives the line 'SET WAL
        // RTE 9 2 3 4 5 6 7 8 1'.
        routeBoxes[0].SelectedIndex = 8;
        routeBoxes[8].SelectedIndex = 0;
        Same("outputs 1 and 9 swapped", await Do(() => Btn(routing, "Apply routing").RaiseClick()),
             "SET WAL RTE 9 2 3 4 5 6 7 8 1");
        Check(form.Settings.Get("WallRoute", "") == "9,2,3,4,5,6,7,8,1", "  and the routing is remembered");
        await Snap("route-1-and-9-swapped");

        string[] old = routeAtStart.Split(',');
        // The routing read at the start is applied back only if it has exactly nine fields. Each
        // field is a 1-based output number, so value 1 selects index 0.
        for (int i = 0; i < 9 && old.Length == 9; i++)
        {
            routeBoxes[i].SelectedIndex = int.Parse(old[i]) - 1;
        }
        Same("routing put back as it was", await Do(() => Btn(routing, "Apply routing").RaiseClick()),
             "SET WAL RTE " + routeAtStart.Replace(',', ' '));
        await Snap("route-restored");

        // ---------------------------------------------------------------- Video Wall: presets
        Section("Video Wall: presets");
        PresetCard presets = All<PresetCard>(wall).First();
        Combo presetBox = All<Combo>(presets).First();

        if (!hw)
        {
        // Mock only. Index 7 is preset slot 8, the slot the save and recall commands name below.
        presetBox.SelectedIndex = 7;
        await Do(() => Btn(presets, "Save").RaiseClick());
        await Answer("Cancel");
        await Do(() => { }, 200);
        lock (sent)
        {
            // After Cancel, the last line sent must not be a save command.
            Check(!sent[^1].StartsWith("SET WAL SAV", StringComparison.Ordinal), "Save, then Cancel in the question, sends nothing");
        }
        Btn(presets, "Save").RaiseClick();
        await Answer("Save");
        await Do(() => { }, 300);
        lock (sent)
        {
            Check(sent[^1] == "SET WAL SAV 8", "Save, then Save in the question  ->  SET WAL SAV 8");
        }
        // The note's first field is the layout index, which the real-unit recall also reads. Its
        // fourth field is the window text, which that recall compares.
        string saved = form.Settings.Get("WallPresetState8", "");
        // The note saved with preset 8 must begin with the index of the 3x3 layout, which the
        // routing section left selected.
        Check(saved.StartsWith(Api.FindWallLayout(3, 3) + "|", StringComparison.Ordinal),
              "  the app noted the 3x3 layout for preset 8");

        // Switching to 2x1 first means the recall has something visible to change back to 3x3.
        await Do(() => tiles[Api.FindWallLayout(2, 1)].RaiseClick(), 200);
        Same("Recall preset 8", await Do(() => Btn(presets, "Recall").RaiseClick(), 300), "SET WAL LOD 8");
        Check(editor.Canvas.GridCols == 3 && editor.Canvas.GridRows == 3 && tiles[Api.FindWallLayout(3, 3)].Selected,
              "  Crop & position and the layout tiles are back on 3x3");

        // Renaming a preset shows the new name in the list.
        Btn(presets, "Rename").RaiseClick();
        await Answer("OK", d => All<TextBox>(d).First().Text = "Test name");
        await Task.Delay(200);
        Check(presetBox.ItemsSource!.Cast<string>().ElementAt(7).EndsWith("Test name", StringComparison.Ordinal),
              "Rename shows the new name in the list");

        presetBox.SelectedIndex = 6;
        // Clearing the note for slot 7 (index 6) makes the app recall a preset it knows nothing
        // about. The command is still sent, and the status line explains why the layout cannot be
        // shown.
        form.Settings.Set("WallPresetState7", "");
        Same("Recall a preset the app has no note of", await Do(() => Btn(presets, "Recall").RaiseClick(), 300),
             "SET WAL LOD 7");
        Check(form.StatusText.Contains("not saved from this app"),
              "  the status line explains that its layout cannot be shown");
        }
        else
        {
        // Real unit: slots 1 and 2 are only recalled. When the app has a note for a slot, the
        // editor's grid and window text are compared against it.
        for (int p = 1; p <= 2; p++)
        {
            string before = form.Settings.Get("WallPresetState" + p, "");
            presetBox.SelectedIndex = p - 1;
            List<string> gotP = await Do(() => Btn(presets, "Recall").RaiseClick(), 400);
            Same("Recall preset " + p + " (" + presets.PresetName(p) + ")", gotP, "SET WAL LOD " + p);
            if (before.Length > 0)
            {
                // A layout index outside Api.WallLayouts gives a null layout, which makes the
                // check fail rather than throw.
                int v = int.Parse(before.Split('|')[0]);
                WallLayout? wl = v < Api.WallLayouts.Length ? Api.WallLayouts[v] : null;
                Check(wl != null && editor.Canvas.GridCols == wl.Cols && editor.Canvas.GridRows == wl.Rows
                      && editor.WindowsText() == before.Split('|')[3],
                      "  Crop & position shows the preset's layout and windows ("
                      + editor.Canvas.GridCols + " x " + editor.Canvas.GridRows + ")");
            }
            else
            {
                Note("the app has no note for preset " + p);
            }
            await Snap("preset-" + p);
            // A 3 s pause after each recall's picture.
            await Task.Delay(3000);
        }
        Note("saving a preset is left out on a real unit: it would replace what the slot holds");
        }

        // ---------------------------------------------------------------- Rotation Fixed
        Section("Rotation Fixed");
        form.ShowPage(1);
        await Task.Delay(400);
        RotationFixedPage rot = form.PageOf<RotationFixedPage>();
        List<Tile> rotTiles = All<Tile>(rot).ToList();
        // Each rotation tile sends its 1-based position: the first tile sends 'SET ROT LAY 1'.
        for (int i = 0; i < rotTiles.Count; i++)
        {
            List<string> gotT = await Do(() => rotTiles[i].RaiseClick(), 200);
            Same("rotation layout " + (i + 1) + " (" + rotTiles[i].Text + ")", gotT, "SET ROT LAY " + (i + 1));
            Check(rotTiles[i].Selected, "  the tile is marked");
            await Snap("rot-" + (i + 1));
        }

        Card rotRouting = All<Card>(rot)
            .First(c => All<PillButton>(c).Any(b => b.Text == "Apply routing"));
        List<Combo> rotBoxes = All<Combo>(rotRouting).ToList();
        // Read before the swap so it can be restored. It defaults to 1 to 6 in order when nothing
        // is stored.
        string rotRouteAtStart = form.Settings.Get("RotRoute", "1,2,3,4,5,6");
        // Pressed outside Do, since 'In order' sends nothing on its own, as the wall routing step
        // showed.
        Btn(rotRouting, "In order").RaiseClick();
        Same("rotation routing in order", await Do(() => Btn(rotRouting, "Apply routing").RaiseClick()),
             "SET ROT RTE 1 2 3 4 5 6");
        // Index 5 is output 6, so swapping the first and last dropdowns gives 'SET ROT RTE 6 2 3 4
        // 5 1'.
        rotBoxes[0].SelectedIndex = 5;
        rotBoxes[5].SelectedIndex = 0;
        Same("rotation outputs 1 and 6 swapped", await Do(() => Btn(rotRouting, "Apply routing").RaiseClick()),
             "SET ROT RTE 6 2 3 4 5 1");
        await Snap("rot-route-swapped");
        string[] rotOld = rotRouteAtStart.Split(',');
        // The stored routing is applied back only if it has exactly six fields, converting each
        // 1-based number to an index.
        for (int i = 0; i < 6 && rotOld.Length == 6; i++)
        {
            rotBoxes[i].SelectedIndex = int.Parse(rotOld[i]) - 1;
        }
        Same("rotation routing put back", await Do(() => Btn(rotRouting, "Apply routing").RaiseClick()),
             "SET ROT RTE " + rotRouteAtStart.Replace(',', ' '));

        if (!hw)
        {
        // Mock only: save to slot 8 (index 7), then recall it. The recall's extra 300 ms wait and
        // the wait for the queue to drain must be enough for the answer to update the status line.
        PresetCard rotPresets = All<PresetCard>(rot).First();
        All<Combo>(rotPresets).First().SelectedIndex = 7;
        Btn(rotPresets, "Save").RaiseClick();
        await Answer("Save");
        await Do(() => { }, 300);
        lock (sent)
        {
            Check(sent[^1] == "SET ROT SAV 8", "rotation preset Save  ->  SET ROT SAV 8");
        }
        Same("rotation preset Recall (the unit takes about 8 s)", await Do(() => Btn(rotPresets, "Recall").RaiseClick(), 300),
             "SET ROT LOD 8");
        Check(form.StatusText.StartsWith("Recalled preset 8", StringComparison.Ordinal),
              "  the answer arrived inside the waiting time (" + form.StatusText + ")");
        }
        else
        {
            // What a rotation slot holds is not readable, so saving one would replace something nobody knows.
            Note("rotation presets are left out on a real unit: what the slots hold is not known");
        }

        // ---------------------------------------------------------------- Rotation Any
        Section("Rotation Any");
        form.ShowPage(2);
        await Task.Delay(400);
        RotationAnyPage any = form.PageOf<RotationAnyPage>();
        WindowEditor rEditor = All<WindowEditor>(any).First();
        // Captured before any change, so the windows can be restored and compared against it at the
        // end of this section.
        string anyAtStart = rEditor.WindowsText();
        // Following the editor's box order, rNums[4] is the angle box that the 45 degree step
        // sets.
        List<NumberBox> rNums = All<NumberBox>(rEditor).ToList();
        ChipOf(rEditor, "1").RaiseClick();

        // The expected rotation windows form a 3x2 grid of six. Window 1 sits at X and Y 0, and
        // window 6 at its grid position.
        Win[] a6 = WindowEditor.Grid(6, 3, 2, sw, sh);
        List<string> gotGrid = await Do(() => Btn(rEditor, "Reset to 3x2 grid").RaiseClick());
        Check(gotGrid.Count == 6 && gotGrid[0] == Api.SetRotationWindow(1, 0, 0, a6[0].W, a6[0].H, 0)
              && gotGrid[5] == Api.SetRotationWindow(6, a6[5].X, a6[5].Y, a6[5].W, a6[5].H, 0),
              "Reset to 3x2 grid sends the six windows at angle 0 (" + gotGrid.Count + " lines)");
        await Snap("rotany-grid");

        // The angle change is sent after the 800 ms extra wait, with window 1's grid position and
        // size unchanged.
        Same("angle 45 for window 1", await Do(() => rNums[4].Value = 45, 800),
             Api.SetRotationWindow(1, 0, 0, a6[0].W, a6[0].H, 45));
        await Snap("rotany-window1-45");

        Same("quick angle 90", await Do(() => ChipOf(rEditor, "90°").RaiseClick(), 800),
             Api.SetRotationWindow(1, 0, 0, a6[0].W, a6[0].H, 90));
        await Snap("rotany-window1-90");

        List<string> gotSix = await Do(() => Btn(rEditor, "Send all").RaiseClick());
        Check(gotSix.Count == 6, "Send all sends six windows (" + gotSix.Count + " lines)");

        // put cropping and angles back as they were
        Win[] old6 = WindowEditor.ParseWindows(anyAtStart, 6);
        List<string> gotBack = await Do(() => { rEditor.SetWindows(old6); Btn(rEditor, "Send all").RaiseClick(); });
        Check(gotBack.Count == 6 && rEditor.WindowsText() == anyAtStart,
              "the rotation windows are put back as they were and sent");

        // put the app back on video wall windows
        form.ShowPage(0);
        await Task.Delay(300);
        // After the rotation pages, the wall goes back to 3x3 so the output panel's expected
        // lines, which follow a resolution change with the 3x3 layout and its windows, hold.
        Same("back to Video Wall, layout 3x3", await Do(() => tiles[Api.FindWallLayout(3, 3)].RaiseClick(), 3500), ResThenWall("", sw, sh)[1..]);
        await Snap("wall-again-3x3");

        // ---------------------------------------------------------------- Output panel
        Section("Output panel");
        OutputPanel panel = All<OutputPanel>(form).First();
        List<Combo> pc = All<Combo>(panel).ToList();
        List<Chip> ch = All<Chip>(panel).ToList();
        List<FlatSlider> ps = All<FlatSlider>(panel).ToList();
        // Index use follows from the steps below. Dropdowns: 0 video source, 1 audio source, 2
        // resolution, then 3 to 8 for CLR, RNG, FLP, BWE, GAM and TON. Chips 0 to 8 are outputs 1
        // to 9 and chip 9 is All. Sliders run BRI, SAT, CON, HUE.
        Check(pc.Count == 9 && ch.Count == 10 && ps.Count == 4, "the panel has its nine dropdowns, ten output chips and four sliders");

        // An output this settings file has never seen has nothing to show, and the dropdowns must say so.
        if (form.Settings.Get("OutState1", "") == "")
        {
            // Checked only when nothing is stored for output 1. The flip and resolution dropdowns
            // must have no selection, and exactly four text blocks must show a dash.
            Check(pc[2].SelectedIndex == -1 && pc[5].SelectedIndex == -1
                  && All<TextBlock>(panel).Count(l => l.Text == "—") == 4,
                  "an output this app has never set shows blank dropdowns and dashes, not made-up values");
        }

        if (!hw)
        {
        // every item of the source dropdowns, checked against the selection
        for (int v = 0; v < Api.VideoSources.Length; v++)
        {
            // Each pass picks the item after the current one, wrapping to 0, so every item is
            // chosen once and no choice repeats the selection before it. With four sources and the
            // third selected, the picks run 3, 0, 1, 2.
            int i = (pc[0].SelectedIndex + 1) % Api.VideoSources.Length;
            Same("video source " + Api.VideoSources[i], await Do(() => pc[0].SelectedIndex = i, 0), "SET VID SRC " + (i + 1));
        }
        for (int a = 0; a < Api.AudioSources.Length; a++)
        {
            int i = (pc[1].SelectedIndex + 1) % Api.AudioSources.Length;
            Same("audio source " + Api.AudioSources[i], await Do(() => pc[1].SelectedIndex = i, 0), "SET AUD SRC " + (i + 1));
        }
        ch[9].RaiseClick();
        // With All selected, index 6 goes out as 'SET OUT RES ALL 7' (1-based), followed by the
        // 3x3 layout and its nine windows.
        Same("All + resolution " + Api.Resolutions[6] + ", then the wall layout and windows again",
             await Do(() => pc[2].SelectedIndex = 6, 4500), ResThenWall("SET OUT RES ALL 7", sw, sh));
        ch[4].RaiseClick();
        await Task.Delay(100);
        // Output 5, which was never set directly, must now show the value sent to All.
        Check(pc[2].SelectedIndex == 6, "  a value sent to All then shows on every output (checked on Out 5)");

        ch[2].RaiseClick();
        // Every fifth resolution is tried on output 3: indices 0, 5, 10 and so on, each sent as
        // its index plus one.
        for (int i = 0; i < Api.Resolutions.Length; i += 5)
        {
            Same("Out 3 resolution " + Api.Resolutions[i], await Do(() => pc[2].SelectedIndex = i, 4500),
                 ResThenWall("SET OUT RES 3 " + (i + 1), sw, sh));
        }

        // In rotation mode a resolution is sent on its own; back on the wall it is followed by the
        // layout and its windows.
        form.ShowPage(1);
        // The fourth rotation tile puts the unit in rotation mode, so the resolution change that
        // follows must go out alone.
        await Do(() => All<Tile>(form.PageOf<RotationFixedPage>()).ElementAt(3).RaiseClick(), 300);
        Same("in rotation mode a resolution change does not send a wall layout",
             await Do(() => pc[2].SelectedIndex = 6, 4500), "SET OUT RES 3 7");
        Check(form.StatusText.Contains("choose the wall layout again"),
              "  and the status line says what to do if a picture is cut off");
        form.ShowPage(0);
        await Do(() => tiles[Api.FindWallLayout(3, 3)].RaiseClick(), 3000);
        // Repick chooses the resolution that is already selected. It must still send the
        // resolution, followed by the 3x3 layout and windows.
        Same("picking the resolution that is already shown sends it again",
             await Do(() => pc[2].Repick(), 4500), ResThenWall("SET OUT RES 3 7", sw, sh));
        int bz = Math.Min(10, editor.BezelX.Maximum);
        // The bezel commit queues nine window lines, and the resolution is picked while they are
        // going out. The expected order is those nine lines, then the resolution, the layout and
        // the nine windows again: twenty lines.
        List<string> gotR = await Do(() => { editor.BezelX.Value = bz; editor.BezelX.Commit(); pc[2].SelectedIndex = 5; }, 4500);
        Win[] g33 = WindowEditor.GridWithBezel(9, 3, 3, sw, sh, bz, 0);
        List<string> expectedR = new(WinLines(g33, 9)) { "SET OUT RES 3 6", "SET WAL LAY 3X3" };
        expectedR.AddRange(WinLines(g33, 9));
        Same("a resolution picked while nine window commands are still going out is sent after them, none lost",
             gotR, expectedR.ToArray());
        // The bezel goes back to 0 and the resolution back to index 6 before the picture settings
        // are swept.
        await Do(() => { editor.BezelX.Value = 0; editor.BezelX.Commit(); }, 300);
        await Do(() => pc[2].SelectedIndex = 6, 4500);

        string[][] values = [Api.ColorSpaces, Api.Ranges, Api.Flips, Api.Levels, Api.Levels, Api.Tones];
        string[] name = ["CLR", "RNG", "FLP", "BWE", "GAM", "TON"];
        for (int k = 0; k < name.Length; k++)
        {
            for (int i = 0; i < values[k].Length; i++)
            {
                // CLR runs its values up from index 0; the others run down and end on index 0. For
                // a list of four, v goes 3, 2, 1, 0. That end point is why the flip dropdown reads
                // index 0 in the later check on output 3.
                int v = k != 0 ? values[k].Length - 1 - i : i;   // CLR counts up, the rest down
                Same("Out 3 " + name[k] + " " + values[k][v],
                     await Do(() => pc[3 + k].SelectedIndex = v, 0),
                     "SET OUT " + name[k] + " 3 " + values[k][v]);
            }
        }
        string[] slider = { "BRI", "SAT", "CON", "HUE" };
        for (int k = 0; k < slider.Length; k++)
        {
            // The sliders get 140 to 143 in order, BRI to HUE, and each value goes out only on
            // Commit.
            Same("Out 3 picture slider " + slider[k],
                 await Do(() => { ps[k].Value = 140 + k; ps[k].Commit(); }, 0), "SET OUT " + slider[k] + " 3 " + (140 + k));
        }
        // Committing the brightness slider again at the same value must send nothing.
        Same("letting go of a slider that did not move sends nothing", await Do(() => ps[0].Commit()));
        ch[0].RaiseClick();
        await Task.Delay(100);
        // Output 1 was never given a flip, so its dropdown stays blank after the switch, while
        // output 3 shows brightness 140 and flip index 0.
        Check(pc[5].SelectedIndex == -1, "another output keeps its own state (Out 1's flip is still blank)");
        ch[2].RaiseClick();
        await Task.Delay(100);
        Check(ps[0].Value == 140 && pc[5].SelectedIndex == 0, "  and Out 3 shows what was sent to it");
        Check(form.Settings.Get("OutState3", "").Length > 0, "  which is remembered for the next start");
        }
        else
        {
        // On a real unit only the flip of output 1 is swept, ending on off.
        ch[0].RaiseClick();
        string[] flipNames = ["vertical", "horizontal", "both", "off"];
        int[] flipOrder = [1, 2, 3, 0];
        for (int k = 0; k < flipOrder.Length; k++)
        {
            // The lambda reads n, a copy made for each pass, instead of the loop variable k.
            int n = k;
            Same("Out 1 flip " + flipNames[k],
                 await Do(() => pc[5].SelectedIndex = flipOrder[n], 0),
                 "SET OUT FLP 1 " + Api.Flips[flipOrder[k]]);
            await Snap("flip-out1-" + flipNames[k]);
        }
        Note("left out on a real unit, because the values it has now cannot be read and so could not be put back: video and audio source, resolution, colour space and range, picture sliders, B/W extension, gamma, colour tone");
        }

        // ---------------------------------------------------------------- output names
        Section("Output names");
        // Kept so it can be restored below. An empty name falls back to "Out 3" on the chip.
        string outName3 = form.OutputName(3, "");
        ch[9].RaiseClick();
        // Rename applies to one output, so it must be disabled while the All chip is selected.
        Check(!Btn(panel, "Rename").IsEnabled, "Rename is off while All is selected");
        ch[2].RaiseClick();
        Btn(panel, "Rename").RaiseClick();
        await Answer("OK", d => All<TextBox>(d).First().Text = "Stage Left");
        await Task.Delay(200);
        // The chip shows the name shortened to 'Stage …'. Both routing cards label the dropdown
        // with the full name after the output number.
        Check(ch[2].Text == "Stage …", "renaming output 3 to 'Stage Left' shows on its chip, shortened (" + ch[2].Text + ")");
        Check(All<TextBlock>(routing).Any(l => l.Text == "3. Stage Left") && All<TextBlock>(rotRouting).Any(l => l.Text == "3. Stage Left"),
              "  and above its dropdown on both routing cards");
        lock (sent)
        {
            // Names stay in the app, so the last line sent must not contain the new name.
            Check(!sent[^1].Contains("Stage"), "  nothing is sent to the unit for a name");
        }
        Btn(panel, "Rename").RaiseClick();
        await Answer("Cancel");
        Check(form.OutputName(3, "") == "Stage Left", "Cancel in the rename window keeps the name");
        Btn(panel, "Rename").RaiseClick();
        await Answer("OK", d => All<TextBox>(d).First().Text = outName3);
        await Task.Delay(200);
        // When the original name was empty, the chip must fall back to 'Out 3'.
        Check(form.OutputName(3, "") == outName3 && (outName3.Length > 0 || ch[2].Text == "Out 3"),
              "the name is put back as it was (" + ch[2].Text + ")");

        if (!hw)
        {
        // EDID state, per port
        Section("EDID");
        // Mock only. Each EDID port's dropdown is switched between its first two types, one pass
        // per port.
        form.ShowPage(3);
        await Task.Delay(300);
        List<Combo> ed = All<Combo>(form.PageOf<EdidPage>()).ToList();
        for (int p = 0; p < ed.Count; p++)
        {
            // If the port shows index 1, the picks are 0 then 1; otherwise they are 1 then 0. The
            // first pick always changes the selection, and a port that started on 0 or 1 ends
            // where it began.
            int want = ed[p].SelectedIndex == 1 ? 0 : 1;
            for (int v = 0; v < 2; v++)
            {
                int pick = v == 0 ? want : 1 - want;
                Same("EDID " + Api.EdidPorts[p] + " " + Api.EdidTypeNames[pick],
                     await Do(() => ed[p].SelectedIndex = pick, 0),
                     "SET EDI TYP " + (p + 1) + " " + Api.EdidTypes[pick]);
            }
        }

        // System: the unit's system settings
        Section("System");
        form.ShowPage(4);
        await Task.Delay(300);
        SystemPage sys = form.PageOf<SystemPage>();
        TextBox addr = All<TextBox>(sys).First();
        List<RadioButton> modes = All<RadioButton>(sys).ToList();
        // A discovered device reporting DHCP is fed in as if found by Find. The form must then
        // show that device's settings, with the address box disabled.
        form.SetDiscovered(new DiscoveredDevice { Ip = "192.168.30.77", Mask = "255.255.255.0", Gateway = "192.168.30.1", Mac = "00-11-22-33-44-55", HostName = "TEST", Model = "TEST", Dhcp = true });
        await Task.Delay(100);
        Check(modes[0].IsChecked == true && addr.Text == "192.168.30.77" && !addr.IsEnabled,
              "after Find the network form shows the unit's own settings (DHCP, 192.168.30.77), not a built-in address");

        modes[1].IsChecked = true;
        addr.Text = "";
        Same("an empty address is not written",
             await Do(() => Btn(sys, "Write network settings").RaiseClick()));
        // The first group is over 255, so the address is not valid and nothing is written.
        addr.Text = "999.1.1.1";
        Same("an address that is not valid is not written",
             await Do(() => Btn(sys, "Write network settings").RaiseClick()));

        addr.Text = "192.168.1.50";
        int mark;
        lock (sent)
        {
            mark = sent.Count;
        }
        // Pressed outside Do, because Answer has to catch the confirmation. The sent count from
        // before is compared afterward.
        Btn(sys, "Write network settings").RaiseClick();
        await Answer("Cancel");
        await Task.Delay(300);
        lock (sent)
        {
            Check(sent.Count == mark, "static address, then Cancel when asked to confirm, sends nothing");
        }
        Btn(sys, "Write network settings").RaiseClick();
        await Answer("Write");
        // After Write, a second question about rebooting opens. The 500 ms pause comes before
        // Answer looks for it.
        await Task.Delay(500);
        await Answer("Not now");
        await Do(() => { }, 200);
        lock (sent)
        {
            // Only the static address line may follow the mark, since 'Not now' sends no reboot.
            Check(sent.Count == mark + 1 && sent[^1] == "SET NET STA 192.168.1.50",
                  "static address, confirmed, then 'Not now'  ->  SET NET STA 192.168.1.50 and no reboot");
        }

        modes[0].IsChecked = true;
        await Task.Delay(100);
        Check(!addr.IsEnabled, "choosing DHCP greys out the address box");
        Btn(sys, "Write network settings").RaiseClick();
        await Answer("Write");
        await Task.Delay(500);
        await Answer("Reboot now");
        await Do(() => { }, 300);
        lock (sent)
        {
            // mark plus three: the earlier static address line, then the DHCP line and the reboot
            // line from this step.
            Check(sent.Count == mark + 3 && sent[^2] == "SET NET DHC" && sent[^1] == "SET SYS RBT",
                  "DHCP, confirmed, then 'Reboot now'  ->  SET NET DHC, SET SYS RBT");
        }

        modes[1].IsChecked = true;
        lock (sent)
        {
            // The mark is taken again, so the reboot and factory reset checks count from here.
            mark = sent.Count;
        }
        Btn(sys, "Reboot").RaiseClick();
        await Answer("Cancel");
        await Task.Delay(300);
        lock (sent)
        {
            Check(sent.Count == mark, "Reboot, then Cancel, sends nothing");
        }
        Btn(sys, "Reboot").RaiseClick();
        await Answer("Reboot");
        await Do(() => { }, 300);
        lock (sent)
        {
            Check(sent.Count == mark + 1 && sent[^1] == "SET SYS RBT", "Reboot, then Reboot  ->  SET SYS RBT");
        }
        Btn(sys, "Factory reset").RaiseClick();
        await Answer("Cancel");
        await Task.Delay(300);
        lock (sent)
        {
            // mark + 1 counts the RBT line sent by the Reboot step.
            Check(sent.Count == mark + 1, "Factory reset, then Cancel, sends nothing");
        }
        Btn(sys, "Factory reset").RaiseClick();
        await Answer("Factory reset");
        await Do(() => { }, 300);
        lock (sent)
        {
            Check(sent[^1] == "SET SYS RST", "Factory reset, then Factory reset  ->  SET SYS RST");
        }
        }
        else
        {
            Note("EDID, network settings, reboot and factory reset are left out on a real unit");
        }

        // ---------------------------------------------------------------- Console
        Section("Console");
        form.ShowPage(5);
        await Task.Delay(300);
        ConsolePage con = form.PageOf<ConsolePage>();
        TextBox box = All<TextBox>(con).First();
        // Lowercase letters and extra spaces are typed in on purpose; the line sent must be
        // uppercase and single-spaced.
        box.Text = "set out   flp 1 off";
        Same("a typed command is tidied and sent", await Do(() => Btn(con, "Send").RaiseClick()), "SET OUT FLP 1 OFF");
        Check((box.Text ?? "") == "", "  and the box is emptied");

        box.Text = "SET FOO BAR";
        // An unknown command is still sent. The status line must then report that the unit
        // rejected it.
        Same("a command the unit does not know is sent", await Do(() => Btn(con, "Send").RaiseClick()), "SET FOO BAR");
        Check(form.StatusText.Contains("rejected by the device"), "  and the status line says the unit rejected it (" + form.StatusText + ")");
        Check(All<ListBox>(con).First().ItemCount == Api.Reference.Length, "the command reference lists " + Api.Reference.Length + " commands");
        // Copy and Clear are pressed to make sure they run without throwing; nothing about their
        // effect is checked.
        Btn(con, "Copy").RaiseClick();
        Btn(con, "Clear").RaiseClick();
        await Task.Delay(200);

        // ---------------------------------------------------------------- Find
        Section("Find");
        if (hw)
        {
            // one search, run in the background
            List<DiscoveredDevice> all = await Task.Run(() => Discovery.Search(1500));
            string host = address.Split(':')[0];
            Check(all.Any(d => d.Ip == host), "the network search finds the unit at " + host
                  + " (" + all.Count + " answered: " + string.Join(", ", all.Select(d => d.Ip + " " + d.Mac)) + ")");
        }
        else
        {
            Note("the network search needs a real unit; the mock does not answer it");
        }

        Section("Finish");
        // back on the video-wall page; a real unit is left on layout 1x1
        form.ShowPage(0);
        await Task.Delay(300);
        if (hw)
        {
            // tiles[0] is the 1x1 layout, so the real unit is left showing a single window.
            Same("the wall is left on layout 1x1, as the camera showed it before the test",
                 await Do(() => tiles[0].RaiseClick(), 300), "SET WAL LAY 1X1");
            await Snap("end");
        }

        // The final line, if any, that Disconnect causes goes into the sent record before the
        // total below is noted.
        await Do(() => Btn(form, "Disconnect").RaiseClick(), 300);
        Check(!form.Device.IsConnected, "Disconnect closes the connection");
        lock (sent)
        {
            Note(sent.Count + " lines were sent in all");
        }
    }
}

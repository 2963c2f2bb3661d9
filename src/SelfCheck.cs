namespace Vwp19Control;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

/// Development aids for checking the window with no operator at hand.
///
/// Shots renders every page, at its top and at its end, to a folder.
/// Run connects to a unit, checks the wall arithmetic, and writes pass/fail lines to a result file.
/// Neither asks questions, so nothing can stop the result being written.
internal static class SelfCheck
{
	// Renders the window as it stands to a PNG file.
	private static void Save(MainForm form, string path)
	{
		// The window's client size is truncated to whole pixels. At 96 dpi one layout unit is one
		// pixel.
		using var bitmap = new RenderTargetBitmap(
			new PixelSize((int)form.ClientSize.Width, (int)form.ClientSize.Height),
			new Vector(96, 96));
		bitmap.Render(form);
		bitmap.Save(path);
	}

	// With an address, connects first and shows a 3x3 layout. The page shown before is restored afterwards.
	public static async void Shots(MainForm form, string folder, string? address = null, string? shownHost = null)
	{
		// Any failure is written to error.txt, and the window still closes below.
		try
		{
			Directory.CreateDirectory(folder);
			var page = form.Settings.GetInt("Page", 0);
			// The window is made tall so more of each page fits in one shot.
			form.Height = 1560;
			await Task.Delay(600);
			if (address != null)
			{
				form.ShowPage(0);
				form.ConnectTo(address);
				// Waits at most 50 x 100 ms = 5 s for the connection, then carries on either way.
				for (var i = 0; i < 50 && !form.Device.IsConnected; i++) await Task.Delay(100);
				foreach (var b in form.GetLogicalDescendants().OfType<PillButton>())
					if (b.Text == "Clear") b.RaiseClick();
				form.PageOf<WallPage>().ChooseLayout(Api.FindWallLayout(3, 3));
				// Gives the layout commands time to reach the unit before the pages are captured.
				await Task.Delay(6000);
				// Put the given host name in the address box.
				if (shownHost != null)
					foreach (var box in form.GetLogicalDescendants().OfType<TextBox>().Take(1))
						box.Text = shownHost;
			}
			// Each page gives two files, pageN.png and pageN-end.png, numbered from 1.
			for (var i = 0; i < form.PageCount; i++)
			{
				form.ShowPage(i);
				await Task.Delay(500);
				Save(form, Path.Combine(folder, $"page{i + 1}.png"));
				form.ScrollPage(i, toEnd: true);
				await Task.Delay(400);
				Save(form, Path.Combine(folder, $"page{i + 1}-end.png"));
				// Scrolled back so the page starts at its top when shown again.
				form.ScrollPage(i, toEnd: false);
			}
			form.ShowPage(page);
		}
		catch (Exception e) { File.WriteAllText(Path.Combine(folder, "error.txt"), e.ToString()); }
		form.Close();
	}

	public static async void Run(MainForm form, string address, string resultFile)
	{
		var log = new List<string>();
		var failures = 0;
		Action<bool, string> check = (ok, what) => { log.Add((ok ? "ok    " : "FAIL  ") + what); if (!ok) failures++; };
		try
		{
			// Measures the gap between a layout command going out and the first window command after it.
			var sent = 0;
			// Starts at int.MaxValue, so the gap check passes when no window command ever followed
			// a layout.
			var shortestGap = int.MaxValue;
			var layoutSentAt = DateTime.MinValue;
			var gapPending = false;
			form.Device.LineSent += line =>
			{
				++sent;
				if (line.StartsWith("SET WAL LAY", StringComparison.Ordinal))
				{
					layoutSentAt = DateTime.UtcNow;
					// A second layout before any window command restarts the timing. Only the
					// first window command after a layout is measured.
					gapPending = true;
				}
				else if (gapPending && line.StartsWith("SET WAL WIN", StringComparison.Ordinal))
				{
					gapPending = false;
					var gap = (int)(DateTime.UtcNow - layoutSentAt).TotalMilliseconds;
					if (gap < shortestGap) shortestGap = gap;
				}
			};
			form.ShowPage(0);
			await Task.Delay(300);
			form.ConnectTo(address);
			// A fixed wait, not a poll; the check below records whether it was long enough.
			await Task.Delay(2500);
			check(form.Device.IsConnected, $"connected to {address}");
			var wall = form.PageOf<WallPage>();
			var ed = wall.Editor;
			var sw = form.SourceWidth;
			var sh = form.SourceHeight;
			// Three by three, then 30x18 bezels: window 5 (index 4) is the centre of the 3x3.
			wall.ChooseLayout(Api.FindWallLayout(3, 3));
			await Task.Delay(1500);
			ed.BezelX.Value = 30;
			ed.BezelY.Value = 18;
			ed.BezelY.Commit();
			await Task.Delay(7500);
			// Expected values come from the same grid arithmetic. Index 4 is window 5.
			var expected = WindowEditor.GridWithBezel(9, 3, 3, sw, sh, 30, 18)[4];
			var got = ed.Windows[4];
			check(got.X == expected.X && got.Y == expected.Y && got.W == expected.W && got.H == expected.H,
				$"3x3 window 5 at bezels 30/18 is {expected.X} {expected.Y} {expected.W} {expected.H} (is {got.X} {got.Y} {got.W} {got.H})");
			// Nine by one: every cell is one ninth of the source wide and full height.
			wall.ApplyCustom(9, 1);
			await Task.Delay(8000);
			var last = ed.Windows[8];
			// The last cell takes the remainder. For a width of 3840, 3840 * 8 / 9 = 3413, so
			// window 9 is 427 wide.
			check(last.W == sw - sw * 8 / 9, $"9x1 window 9 is one ninth wide (is {last.W})");
			check(last.H == sh, $"9x1 window 9 is full height (is {last.H})");
			// Allows 250 ms of timing slack on the 3000 ms rule.
			check(shortestGap >= Api.LayoutSettleMs - 250,
				$"no window was sent sooner than 3000 ms after a layout change (shortest gap {shortestGap} ms)");
			// Preset 8 keeps its own arrangement, and recalling it must be quiet.
			wall.ChooseLayout(Api.FindWallLayout(3, 3));
			await Task.Delay(1500);
			ed.Windows[4].X = 656;           // the window is nudged, on screen only
			wall.RememberPreset(8);
			wall.ApplyCustom(9, 1);          // and the unit is left showing something else
			await Task.Delay(8000);
			// Snapshot of the counter, so the recall below must send zero lines.
			var sentBefore = sent;
			wall.ShowPreset(8);
			await Task.Delay(4000);
			var shown = ed.Windows[4];
			check(ed.Canvas.GridCols == 3 && ed.Canvas.GridRows == 3,
				$"recalling preset 8 shows its 3x3 layout (is {ed.Canvas.GridCols}x{ed.Canvas.GridRows})");
			// X must be the nudged 656 (an even X, as the editor keeps), not the grid position, which
			// proves the preset kept its own arrangement.
			check(shown.X == 656 && shown.W == sw / 3,
				$"recalling preset 8 shows its window 5 (x {shown.X}, width {shown.W})");
			check(sent == sentBefore,
				$"showing a recalled preset sends nothing ({sent - sentBefore} lines)");
			// Without a stored note, recalling a preset leaves the editor as it was.
			form.Settings.Set("WallPresetState7", "");
			wall.ShowPreset(7);
			check(ed.Windows[4].X == 656, $"a preset the app has no note of leaves the editor as it was");
			check(sent >= 30, $"commands went out to the unit ({sent} lines)");
			// The screenshot goes next to the result file, or into the working folder when no
			// folder can be taken from the path.
			var resultFolder = Path.GetDirectoryName(Path.GetFullPath(resultFile));
			Save(form, Path.Combine(resultFolder ?? ".", "check-wall.png"));
		}
		catch (Exception e) { log.Add("FAIL  " + e); failures++; }
		log.Add(failures == 0 ? "ALL CHECKS PASSED" : $"{failures} CHECK(S) FAILED");
		// Written after the catch, so a result file always appears, with the summary line last.
		File.WriteAllLines(resultFile, log.ToArray());
		form.Close();
	}
}

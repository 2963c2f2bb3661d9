/*
 * Builds modal dialogs over the window that holds a given control. Each one places controls at
 * fixed pixel positions on a Board inside a fixed-size window from Frame. Its buttons and keys
 * call Close with a result, and it returns the Task from ShowDialog, which the caller awaits for
 * that result. Escape gives the "no" result: false in Confirm, null in the others. Find runs
 * discovery off the UI thread and hands the devices back to it before any control is changed.
 */
namespace Vwp19Control;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

/// Modal dialogs, each a small Avalonia window shown with ShowDialog over its owner.
public static class Dialogs
{
	/// <summary>
	/// The "as" cast gives null when the control's top level is not a Window.
	/// </summary>
	public static Window Owner(Control c)
	{
		return TopLevel.GetTopLevel(c) as Window;
	}

	/// A sized dialog window holding one board.
	public static Window Frame(string title, double width, double height, Board body)
	{
		return new Window
		{
			Title = title,
			Width = width,
			Height = height,
			CanResize = false,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Background = Look.Brush(Look.Page),
			FontSize = 12,
			Content = body
		};
	}

	/// Yes or no.
	public static Task<bool> Confirm(Control from, string text, string ok, string cancel, bool danger = false)
	{
		// Estimates wrapped lines: one per paragraph plus one per 62 characters. Paragraphs of 10
		// and 130 characters give 1 + 3 = 4 lines, so 16 + 68 + 70 = 154, which rises to the 168
		// floor. Five lines or more outgrow the floor.
		var line = 0;
		foreach (var paragraph in text.Split('\n'))
			line += 1 + paragraph.Length / 62;
		var height = Math.Max(168, 16 + line * 17 + 70);
		var body = new Board();
		var message = Look.Label(text, Look.Body, Look.Text);
		message.TextWrapping = TextWrapping.Wrap;
		message.Width = 372;
		body.Add(message, 16, 16);
		var w = Frame(AppInfo.Title, 404, height, body);
		var yes = new PillButton(ok, danger ? ButtonKind.Danger : ButtonKind.Primary, 110);
		var no = new PillButton(cancel, ButtonKind.Soft, 110);
		yes.Click += (_, _) => w.Close(true);
		no.Click += (_, _) => w.Close(false);
		// Buttons sit 48 px above the computed height, so they stay at the bottom as the message
		// grows.
		body.Add(yes, 160, height - 48);
		body.Add(no, 278, height - 48);
		// Escape always cancels, but Enter confirms only when danger is false, so a dangerous
		// action needs a click.
		w.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape) { w.Close(false); return; }
			if (e.Key == Key.Enter && !danger) w.Close(true);
		};
		return w.ShowDialog<bool>(Owner(from));
	}

	/// One line of text; null when cancelled.
	public static Task<string?> Input(Control from, string title, string prompt, string value, int maxLength)
	{
		var body = new Board();
		body.Text(prompt, 14, 14, Look.Body, Look.Text);
		var box = Look.Box(value, 316);
		box.MaxLength = maxLength;
		body.Add(box, 14, 38);
		var w = Frame(title, 344, 128, body);
		var ok = new PillButton("OK", ButtonKind.Primary, 84);
		var cancel = new PillButton("Cancel", ButtonKind.Soft, 84);
		// A null Text becomes "", so a null result can only mean cancel.
		ok.Click += (_, _) => w.Close(box.Text ?? "");
		cancel.Click += (_, _) => w.Close(null);
		body.Add(ok, 156, 82);
		body.Add(cancel, 246, 82);
		// Enter accepts whatever is typed, even an empty line.
		w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(null); if (e.Key == Key.Enter) w.Close(box.Text ?? ""); };
		// Focusing and selecting once the window is open lets typing replace the given value.
		w.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
		return w.ShowDialog<string?>(Owner(from));
	}

	/// Columns and rows for a custom wall layout, as {columns, rows}; null when cancelled.
	public static Task<int[]?> CustomLayout(Control from, int initialCols, int initialRows)
	{
		var body = new Board();
		body.Text("Columns (displays across)", 14, 20, Look.Body, Look.Text);
		var cols = body.Add(Look.Number(110, 1, 9, initialCols), 216, 14);
		body.Text("Rows (displays down)", 14, 58, Look.Body, Look.Text);
		var rows = body.Add(Look.Number(110, 1, 9, initialRows), 216, 52);
		var note = body.Text("", 14, 92, Look.Body, Look.Muted);
		note.Width = 312;
		note.TextWrapping = TextWrapping.Wrap;
		var w = Frame("Custom layout", 344, 178, body);
		var ok = new PillButton("Apply", ButtonKind.Primary, 84);
		var cancel = new PillButton("Cancel", ButtonKind.Soft, 84);
		body.Add(ok, 156, 132);
		body.Add(cancel, 246, 132);
		// Apply is enabled only while columns times rows fits the unit's outputs. For example, 3 x
		// 3 needs 9 outputs. The note turns the Bad colour when the layout does not fit.
		Action check = () =>
		{
			var c = cols.Value;
			var r = rows.Value;
			var n = c * r;
			var fits = n <= Api.Outputs;
			ok.IsEnabled = fits;
			note.Foreground = Look.Brush(fits ? Look.Muted : Look.Bad);
			note.Text = fits
				? $"{c} x {r} uses {n} of the {Api.Outputs} outputs."
				: $"{c} x {r} needs {n} displays; the unit has {Api.Outputs} outputs.";
		};
		cols.ValueChanged += (_, _) => check();
		rows.ValueChanged += (_, _) => check();
		// Runs once before showing, so the starting values are checked too.
		check();
		// The result is ordered columns, then rows.
		ok.Click += (_, _) => w.Close(new[] { cols.Value, rows.Value });
		cancel.Click += (_, _) => w.Close(null);
		w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(null); };
		return w.ShowDialog<int[]?>(Owner(from));
	}

	/// Searches the network for units and offers them; null when cancelled.
	public static Task<DiscoveredDevice?> Find(Control from)
	{
		var body = new Board();
		// Replaced by each finished search; the list rows are built from it in the same order, so
		// a row index picks its device.
		var found = new List<DiscoveredDevice>();
		var list = body.Add(new ListBox
		{
			Width = 596,
			Height = 250,
			Background = Brushes.White,
			BorderBrush = Look.Brush(Look.Border),
			BorderThickness = new Thickness(1)
		}, 12, 12);
		var status = body.Text("", 12, 276, Look.Body, Look.Muted);
		status.Width = 296;
		status.TextWrapping = TextWrapping.Wrap;
		var w = Frame("Find devices", 620, 330, body);
		var search = new PillButton("Search again", ButtonKind.Soft, 110);
		var ok = new PillButton("Connect", ButtonKind.Primary, 90) { IsEnabled = false };
		var cancel = new PillButton("Cancel", ButtonKind.Soft, 90);
		body.Add(search, 308, 282);
		body.Add(ok, 424, 282);
		body.Add(cancel, 518, 282);
		Action accept = () =>
		{
			// The bounds check skips an empty or cleared list.
			if (list.SelectedIndex >= 0 && list.SelectedIndex < found.Count)
				w.Close(found[list.SelectedIndex]);
		};
		Action run = () =>
		{
			// Disabling Search while a scan runs keeps the button from starting a second one.
			search.IsEnabled = false;
			list.ItemsSource = new string[0];
			status.Text = $"Searching the local network (UDP {Discovery.Port})...";
			// Discovery.Search with 1500 runs on a pool thread so the window stays responsive. Its
			// results are posted back, because the list and labels may only be changed on the UI
			// thread.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var result = Discovery.Search(1500);
				Dispatcher.UIThread.Post(() =>
				{
					found = result;
					var lines = new List<string>();
					foreach (var d in found)
						lines.Add($"{AppInfo.Model}     {d.Ip}     {d.Mac}     {(d.Dhcp ? "DHCP" : "Static")}");
					list.ItemsSource = lines;
					status.Text = found.Count == 0
						? "No units answered. Check the unit is on this network segment, or type its IP address instead."
						: $"{found.Count} unit(s) found. Double-click one to connect.";
					// Preselecting the first unit lets Connect or Enter accept it at once.
					if (found.Count > 0) list.SelectedIndex = 0;
					search.IsEnabled = true;
				});
			});
		};
		list.SelectionChanged += (_, _) => ok.IsEnabled = list.SelectedIndex >= 0;
		list.DoubleTapped += (_, _) => accept();
		search.Click += (_, _) => run();
		ok.Click += (_, _) => accept();
		cancel.Click += (_, _) => w.Close(null);
		w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(null); if (e.Key == Key.Enter) accept(); };
		// The first search starts as soon as the window opens.
		w.Opened += (_, _) => run();
		return w.ShowDialog<DiscoveredDevice?>(Owner(from));
	}
}

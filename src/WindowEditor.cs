/*
 * Edits a fixed set of crop windows in input-picture pixels, keeps them in settings, and sends
 * them as command strings made by the supplied builder. The canvas and the numeric fields both
 * work on the shared Windows array. ShowSelected copies the selected window into the fields with
 * loading set, so FieldChanged ignores that echo. FieldChanged writes edits back, stores them and
 * restarts a debounce that sends while Live is on. LayoutChanged sets a settle deadline; every
 * send checks Held first and, until the deadline passes, parks one pending send on the hold timer.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace Vwp19Control;

/// <summary>Lets someone choose the pixels each window shows. Coordinates are always input pixels.</summary>
public sealed class WindowEditor : Card
{
	/// <summary>
	/// Sentinel entry kept last in the source-size list; choosing it opens a free-text dialog
	/// instead of applying a size.
	/// </summary>
	const string OtherSize = "Other...";

	public readonly WindowCanvas Canvas = new WindowCanvas();
	/// <summary>How many windows the send-all button sends; 0 means every visible window.</summary>
	public int SendAllCount;
	/// <summary>
	/// One slot per window. ApplyWindows hands the canvas a new array holding the same Win objects,
	/// so a change made through one reference is seen through the other.
	/// </summary>
	public Win[] Windows;
	/// <summary>
	/// Run by the reset button, which then sends every window when Live is on.
	/// </summary>
	public Action Reset;

	readonly MainForm app;
	readonly bool withAngle;
	readonly string settingsKey;
	/// <summary>
	/// Turns a one-based window number and its window into the command string to send.
	/// </summary>
	readonly Func<int, Win, string> build;
	readonly Chip[] chips;
	readonly NumberBox nx, ny, nw, nh, na;
	readonly CheckBox live;
	readonly Combo sourceSize;
	/// <summary>
	/// Restarted on every field edit, so a burst of typing or arrow clicks ends in a single send of
	/// the selected window.
	/// </summary>
	readonly DispatcherTimer debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
	/// <summary>
	/// Fires once after the settle deadline and runs the parked send; a later Held call replaces
	/// that send, so only the newest request survives.
	/// </summary>
	readonly DispatcherTimer hold = new DispatcherTimer();
	DateTime holdUntil = DateTime.MinValue;
	Action held;
	/// <summary>
	/// Number of windows shown and selectable, kept between 1 and Windows.Length.
	/// </summary>
	int visible;
	/// <summary>
	/// True while the code itself sets field values, so FieldChanged does not treat them as user
	/// edits.
	/// </summary>
	bool loading;
	Chip bezelAll, bezelOne;
	FlatSlider bezelX, bezelY;
	TextBlock bezelXValue, bezelYValue;
	bool bezelForAll = true;

	public bool Live => live.IsChecked ?? false;

	public WindowEditor(MainForm app, string title, int count, bool withAngle, string settingsKey, Func<int, Win, string> build) : base(title)
	{
		this.app = app;
		this.withAngle = withAngle;
		this.settingsKey = settingsKey;
		this.build = build;
		Windows = new Win[count];
		visible = count;

		Canvas.SourceWidth = app.SourceWidth;
		Canvas.SourceHeight = app.SourceHeight;
		Canvas.SelectedChanged += (s, e) => ShowSelected();
		Canvas.WindowEdited += (s, e) => ShowSelected();
		// A finished drag is stored at once but sends only the selected window, not the whole set.
		Canvas.WindowCommitted += (s, e) => { Store(); if (Live) SendSelected(); };
		Add(Canvas, 18, 50);
		const int rx = 452;

		Text("Source resolution (what the input sends)", rx, 50, Look.Small, Look.Muted);
		sourceSize = Add(Look.Combo(null, 230), rx, 67);
		FillSourceSizes();
		sourceSize.UserChanged += () => SourceSizeChosen();
		app.SourceSizeChanged += (s, e) => OnSourceSizeChanged();

		Text("Window", rx, 104, Look.Small, Look.Muted);
		chips = new Chip[count];
		// With more than six windows the chips are 42 wide, five per row: nine windows give rows
		// 1-5 and 6-9, which is why the fields start lower at 192.
		int perRow = count > 6 ? 5 : 6, wide = count > 6 ? 42 : 34;
		for (int i = 0; i < count; i++)
		{
			int idx = i;
			chips[i] = Add(new Chip((i + 1).ToString(), wide), rx + (i % perRow) * (wide + 5), 122 + (i / perRow) * 32);
			chips[i].Click += (s, e) => SelectWindow(idx);
		}
		int fy = count > 6 ? 192 : 160;
		nx = Field("X", rx, fy, 0);
		ny = Field("Y", rx + 118, fy, 0);
		nw = Field("Width", rx, fy + 46, 16);
		nh = Field("Height", rx + 118, fy + 46, 16);
		if (withAngle)
		{
			na = Field("Angle", rx, fy + 92, 0);
			na.Maximum = 359;
			int[] quick = { 0, 90, 180, 270 };
			for (int i = 0; i < quick.Length; i++)
			{
				int a = quick[i];
				Chip c = Add(new Chip(a + "°", 27) { Style = Look.Small }, rx + 118 + i * 29, fy + 108);
				c.Click += (s, e) => na.Value = a;
			}
		}

		int dy = 300;
		PillButton send = Add(new PillButton("Send window", ButtonKind.Primary, 130), 18, dy);
		PillButton all = Add(new PillButton("Send all", ButtonKind.Soft, 100), 156, dy);
		PillButton reset = Add(new PillButton(withAngle ? "Reset to 3x2 grid" : "Fit to layout", ButtonKind.Soft, 150), 264, dy);
		send.Click += (s, e) => SendSelected();
		all.Click += (s, e) => SendAll();
		reset.Click += (s, e) => { Reset?.Invoke(); if (Live) SendAll(); };
		live = new CheckBox { Content = "Send changes immediately", FontSize = 12, MinHeight = 24, Height = 24, Padding = new Thickness(6, 0, 0, 0), Foreground = Look.Brush(Look.Text) };
		// Live defaults to on when nothing is saved, and it is remembered separately for each
		// settingsKey.
		live.IsChecked = app.Settings.Get(settingsKey + "Live", "1") == "1";
		live.IsCheckedChanged += (s, e) => app.Settings.Set(settingsKey + "Live", Live ? "1" : "0");
		Add(live, rx, dy + 4);
		Text("Drag a window to move it; drag its corner handle to resize. Values are in input-picture pixels.", 18, dy + 42, Look.Small, Look.Muted);
		Text("If displays show only part of the picture, check that Source resolution matches what the source actually sends.", 18, dy + 58, Look.Small, Look.Muted);

		debounce.Tick += (s, e) => { debounce.Stop(); if (Live) SendSelected(); };
		hold.Tick += (s, e) =>
		{
			hold.Stop();
			// Taking the action and clearing it before running it means it runs once, even if it
			// parks itself again.
			Action send = held;
			held = null;
			send?.Invoke();
		};
	}

	void FillSourceSizes()
	{
		// The current size is added when it is not one of the standard sizes, so the combo can
		// always select it; "Other..." always comes last.
		List<string> items = new List<string>(MainForm.SourceSizes);
		string current = app.SourceWidth + " x " + app.SourceHeight;
		if (!items.Contains(current)) items.Add(current);
		items.Add(OtherSize);
		sourceSize.Fill(items, items.IndexOf(current));
	}

	async void SourceSizeChosen()
	{
		if (!(sourceSize.SelectedItem is string size)) return;
		if (size == OtherSize)
		{
			size = await Dialogs.Input(this, "Source resolution", "Width x height, for example 2560 x 1440:",
				app.SourceWidth + " x " + app.SourceHeight, 16);
			// Cancelling leaves the combo showing "Other...", so refilling it restores the real
			// current size.
			if (size == null) { FillSourceSizes(); return; }
		}
		app.SetSourceSize(size, true);
		FillSourceSizes();
	}

	/// <summary>
	/// The layout just changed on the unit. Keep placements from going out until it has settled,
	/// so their crops are not taken from a picture that is still moving about.
	/// </summary>
	public void LayoutChanged()
	{
		holdUntil = DateTime.UtcNow.AddMilliseconds(Api.LayoutSettleMs);
		// A send parked for the old layout is dropped along with its timer.
		hold.Stop();
		held = null;
	}

	bool Held(Action send)
	{
		// Example: with the deadline 1200 ms away, the timer is set to 1220 ms, so it fires just
		// after the deadline.
		int wait = (int)(holdUntil - DateTime.UtcNow).TotalMilliseconds;
		if (wait <= 0) return false;
		held = send;
		hold.Stop();
		hold.Interval = TimeSpan.FromMilliseconds(wait + 20);
		hold.Start();
		app.Status("Waiting 3 s for the unit to finish changing layout before placing windows...", Look.Warn);
		return true;
	}

	/// <summary>Bezel compensation (wall only): move everything so a display's bezel hides the stretch between windows.</summary>
	public void AddBezelControls(int y)
	{
		Text("Bezel adjustment", 18, y + 7, Look.Bold, Look.Text);
		bezelAll = Add(new Chip("All outputs", 104), 150, y);
		bezelOne = Add(new Chip("Only window 1", 124), 260, y);
		bezelAll.Selected = true;
		bezelAll.Click += (s, e) => SetBezelTarget(true);
		bezelOne.Click += (s, e) => SetBezelTarget(false);

		bezelX = BezelSlider("Side bezels", y + 42, out bezelXValue);
		bezelY = BezelSlider("Top/bottom bezels", y + 74, out bezelYValue);
		Text("Drag until lines run straight across the gap between displays. The wall updates when you let go.", 18, y + 106, Look.Small, Look.Muted);
		// Ranges are set first so that the values read back from the windows fit within the new
		// maximums.
		UpdateBezelRanges();
		ShowBezelFromWindows();
	}

	public FlatSlider BezelX => bezelX;
	public FlatSlider BezelY => bezelY;

	FlatSlider BezelSlider(string label, int y, out TextBlock valueLabel)
	{
		Text(label, 18, y + 4, Look.Body, Look.Text);
		FlatSlider slider = Add(new FlatSlider(420) { Minimum = 0 }, 150, y);
		TextBlock value = Text("0 px", 580, y + 4, Look.Body, Look.Text);
		slider.ValueChanged += (s, e) => value.Text = slider.Value + " px";
		slider.Committed += (s, e) => ApplyBezel();
		valueLabel = value;
		return slider;
	}

	void SetBezelTarget(bool all)
	{
		bezelForAll = all;
		bezelAll.Selected = all;
		bezelOne.Selected = !all;
	}

	/// <summary>Limits and availability follow the layout in use. A direction with only one window
	/// across it has no bezel to hide, so its control is switched off instead of offering a value
	/// that would mean nothing.</summary>
	void UpdateBezelRanges()
	{
		if (bezelX == null) return;
		bezelX.Maximum = Api.MaxSideBezel(app.SourceWidth);
		bezelY.Maximum = Api.MaxTopBezel(app.SourceHeight);
		// A layout with one column disables the side slider, and one row disables the top/bottom
		// slider.
		bezelX.IsEnabled = Canvas.GridCols > 1;
		bezelY.IsEnabled = Canvas.GridRows > 1;
	}

	void ShowBezelFromWindows()
	{
		if (bezelX == null || Windows[0] == null) return;
		// The bezel is worked out from window 1's size alone, so it reflects the other windows
		// only when they follow the same grid.
		bezelX.Value = Api.BezelOf(app.SourceWidth, Canvas.GridCols, Windows[0].W, bezelX.Maximum);
		bezelY.Value = Api.BezelOf(app.SourceHeight, Canvas.GridRows, Windows[0].H, bezelY.Maximum);
		ShowBezelText();
	}

	void ShowBezelText()
	{
		bezelXValue.Text = bezelX.IsEnabled ? bezelX.Value + " px" : "not used in this layout";
		bezelYValue.Text = bezelY.IsEnabled ? bezelY.Value + " px" : "not used in this layout";
		bezelX.Opacity = bezelX.IsEnabled ? 1 : 0.45;
		bezelY.Opacity = bezelY.IsEnabled ? 1 : 0.45;
	}

	void ApplyBezel()
	{
		// Builds a full grid from the slider values alone, replacing any hand-made crops it is
		// applied to.
		Win[] wins = GridWithBezel(Windows.Length, Canvas.GridCols, Canvas.GridRows, app.SourceWidth,
			app.SourceHeight, bezelX.Value, bezelY.Value);
		if (bezelForAll)
		{
			for (int i = 0; i < Windows.Length; i++) Windows[i] = wins[i];
			ApplyWindows();
			Store();
			SendAll();
			return;
		}
		// In single-window mode only the selected slot gets its grid cell at the same index; the
		// others keep their values.
		Windows[Canvas.Selected] = wins[Canvas.Selected];
		ApplyWindows();
		Store();
		SendSelected();
	}

	/// <summary>
	/// A grid where each window is smaller than its share by a bezel, with the windows spaced that
	/// bezel apart, so the picture comes out on the displays whole instead of stretched. With both
	/// bezels at zero this is the even split <see cref="Grid"/> makes.
	/// </summary>
	public static Win[] GridWithBezel(int count, int cols, int rows, int width, int height, int bezelX, int bezelY)
	{
		Win[] ws = new Win[count];
		int w = Api.BezelWindowSize(width, cols, bezelX), h = Api.BezelWindowSize(height, rows, bezelY);
		for (int i = 0; i < count; i++)
		{
			// Windows beyond the cell count wrap around: nine windows on a 3x2 grid give i=6 k=0,
			// so window 7 repeats cell 0. With cols 3, i=4 gives c=1, r=1, at x=w+bezelX and
			// y=h+bezelY.
			int k = i % (cols * rows);
			int c = k % cols, r = k / cols;
			ws[i] = new Win(c * (w + bezelX), r * (h + bezelY), w, h);
		}
		return ws;
	}

	/// <summary>The layout page calls this after a new layout arrives, so placements follow it.</summary>
	public void SendAllWindows() => SendAll();

	NumberBox Field(string label, int x, int y, int min)
	{
		Text(label, x, y, Look.Small, Look.Muted);
		NumberBox n = Add(Look.Number(110, min, 8192, min), x, y + 15);
		n.ValueChanged += (s, e) => FieldChanged();
		return n;
	}

	public void Load(Win[] defaults)
	{
		Win[] saved = ParseWindows(app.Settings.Get(settingsKey, ""), Windows.Length);
		// A saved window is used only if the saved text had the right number of parts and that
		// part parsed; otherwise the default for that slot fills in.
		for (int i = 0; i < Windows.Length; i++) Windows[i] = saved != null && saved[i] != null ? saved[i] : defaults[i];
		ApplyWindows();
		ShowBezelFromWindows();
	}

	public static Win[] ParseWindows(string text, int count)
	{
		string[] parts = (text ?? "").Split(';');
		// A wrong part count rejects the whole text, while a bad part only leaves its own slot
		// null. Empty text splits into one part, so it is rejected unless count is 1.
		if (parts.Length != count) return null;
		Win[] result = new Win[count];
		for (int i = 0; i < count; i++)
		{
			string[] a = parts[i].Split(',');
			if (a.Length < 4 || !int.TryParse(a[0], out int x) || !int.TryParse(a[1], out int y) || !int.TryParse(a[2], out int w)
				|| !int.TryParse(a[3], out int h) || w <= 0 || h <= 0) continue;
			int angle = 0;
			// The angle is optional, but one that is present and unreadable drops the whole slot.
			if (a.Length >= 5 && !int.TryParse(a[4], out angle)) continue;
			result[i] = new Win(x, y, w, h) { Angle = angle };
		}
		return result;
	}

	public string WindowsText()
	{
		List<string> parts = new List<string>();
		// Writes X,Y,W,H,Angle for each window, joined by ';', which is the format ParseWindows
		// reads back.
		foreach (Win w in Windows) parts.Add(w.X + "," + w.Y + "," + w.W + "," + w.H + "," + w.Angle);
		return string.Join(";", parts);
	}

	/// <summary>Called when recalling a preset, after its layout has reached the device.</summary>
	public void SetWindows(Win[] wins)
	{
		// wins must supply at least Windows.Length entries; the result is persisted through Store.
		for (int i = 0; i < Windows.Length; i++) Windows[i] = wins[i];
		ApplyWindows();
		Store();
		ShowBezelFromWindows();
	}

	public void SetVisibleCount(int n)
	{
		// Example with nine windows: a request for 12 gives 9, and a request for 0 gives 1.
		visible = Math.Max(1, Math.Min(Windows.Length, n));
		ApplyWindows();
	}

	public void SetGrid(int cols, int rows)
	{
		Canvas.ShowGrid = true;
		Canvas.GridCols = cols;
		Canvas.GridRows = rows;
		Canvas.Invalidate();
		UpdateBezelRanges();
		ShowBezelFromWindows();
	}

	void EvenAll()
	{
		// Applies Api.EvenX to every X, the same rule FieldChanged keeps for horizontal starts.
		foreach (Win w in Windows) if (w != null) w.X = Api.EvenX(w.X);
	}

	void ApplyWindows()
	{
		EvenAll();
		Win[] shown = new Win[visible];
		// The canvas gets only the first visible windows; the hidden ones keep their values in
		// Windows.
		Array.Copy(Windows, shown, visible);
		Canvas.Windows = shown;
		for (int i = 0; i < chips.Length; i++)
		{
			chips[i].IsEnabled = i < visible;
			chips[i].IsVisible = i < visible;
		}
		// Selection falls back to window 1 when the chosen one is no longer visible.
		if (Canvas.Selected >= visible) Canvas.Selected = 0;
		SelectWindow(Canvas.Selected);
	}

	void SelectWindow(int i)
	{
		Canvas.Selected = i;
		ShowSelected();
	}

	void ShowSelected()
	{
		int i = Canvas.Selected;
		for (int n = 0; n < chips.Length; n++) chips[n].Selected = n == i;
		if (bezelOne != null) bezelOne.Text = "Only window " + (i + 1);
		Win w = Windows[i];
		if (w == null) return;
		w.X = Api.EvenX(w.X);
		loading = true;
		// Lowered so that negative stored positions can be displayed; Validate rejects them when
		// sending.
		nx.Minimum = ny.Minimum = -8192;
		nx.Value = w.X;
		ny.Value = w.Y;
		// Width and height are shown as at least 16, the minimum of those fields.
		nw.Value = Math.Max(16, w.W);
		nh.Value = Math.Max(16, w.H);
		if (na != null) na.Value = Math.Max(0, Math.Min(359, w.Angle));
		loading = false;
	}

	void FieldChanged()
	{
		if (loading) return;
		Win w = Windows[Canvas.Selected];
		if (w == null) return;
		// The horizontal start must be even, so nudge the arrows by two pixels instead of stopping.
		int x = nx.Value;
		// Example: X at 100 stepped up to 101 becomes 102, and stepped down to 99 becomes 98. A
		// typed 101 when X was 200 becomes 100.
		if ((x & 1) != 0) x += x > w.X ? 1 : -1;
		w.X = x;
		w.Y = ny.Value;
		w.W = nw.Value;
		w.H = nh.Value;
		// The corrected value is written back under loading so that it does not re-enter
		// FieldChanged.
		if (nx.Value != x)
		{
			loading = true;
			nx.Value = x;
			loading = false;
		}
		if (na != null) w.Angle = na.Value;
		Canvas.Invalidate();
		Store();
		debounce.Stop();
		debounce.Start();
	}

	void Store()
	{
		EvenAll();
		app.Settings.Set(settingsKey, WindowsText());
	}

	string Validate(Win w)
	{
		// Negative positions are always rejected; editors built with withAngle skip the check
		// against the picture edges.
		if (w.X < 0 || w.Y < 0) return "X and Y can't be negative.";
		if (!withAngle && (w.X + w.W > app.SourceWidth || w.Y + w.H > app.SourceHeight))
			return "The window runs past the edge of the " + app.SourceWidth + " x " + app.SourceHeight + " input picture.";
		return null;
	}

	void SendSelected()
	{
		// While the unit is settling, this method parks itself and returns without sending.
		if (Held(SendSelected)) return;
		debounce.Stop();
		int i = Canvas.Selected;
		string bad = Validate(Windows[i]);
		if (bad != null) { app.Status("Window " + (i + 1) + ": " + bad, Look.Bad); return; }
		app.Send(build(i + 1, Windows[i]));
	}

	void SendAll()
	{
		// Sending every window while the unit is settling would put the early ones in a crop
		// shaped for the saved layout rather than the one it now chose.
		if (Held(SendAll)) return;
		List<string> cmds = new List<string>();
		// Example: SendAllCount 9 sends nine windows even when only four are visible; 0 sends just
		// the visible ones.
		int count = SendAllCount > 0 ? Math.Min(Windows.Length, SendAllCount) : visible;
		for (int i = 0; i < count; i++)
		{
			string bad = Validate(Windows[i]);
			// The first invalid window aborts the batch, so none of the commands are sent.
			if (bad != null) { app.Status("Window " + (i + 1) + ": " + bad, Look.Bad); return; }
			cmds.Add(build(i + 1, Windows[i]));
		}
		app.SendAll(cmds);
	}

	/// <summary>
	/// The source resolution changed (another source, or one the device reported itself). The
	/// windows are proportions of the picture, so scaling them keeps the same crops on the walls.
	/// </summary>
	void OnSourceSizeChanged()
	{
		// The ratio uses the canvas size, which still holds the old resolution until it is updated
		// below. Example: going from 1920 to 3840 wide doubles an X of 960 to 1920.
		double scaleW = (double)app.SourceWidth / Canvas.SourceWidth, scaleH = (double)app.SourceHeight / Canvas.SourceHeight;
		foreach (Win w in Windows)
		{
			if (w == null) continue;
			w.X = (int)Math.Round(w.X * scaleW);
			w.W = (int)Math.Round(w.W * scaleW);
			w.Y = (int)Math.Round(w.Y * scaleH);
			w.H = (int)Math.Round(w.H * scaleH);
		}
		Canvas.SourceWidth = app.SourceWidth;
		Canvas.SourceHeight = app.SourceHeight;
		FillSourceSizes();
		Store();
		ShowSelected();
		Canvas.Invalidate();
		UpdateBezelRanges();
		ShowBezelFromWindows();
		// Sends automatically only when Live is on, this editor's page is showing and the device
		// is connected.
		if (Live && OnScreen() && app.Device.IsConnected) SendAll();
	}

	/// <summary>True when this editor belongs to the page being shown rather than a hidden one.</summary>
	bool OnScreen()
	{
		// Walks up the logical parents; any ancestor that is not visible means the editor is
		// hidden.
		for (ILogical walk = this; walk != null; walk = walk.LogicalParent)
			if (walk is Visual visual && !visual.IsVisible) return false;
		return true;
	}

	/// <summary>An even grid covering the whole source picture, the layout a grayed-out page shows.</summary>
	public static Win[] Grid(int count, int cols, int rows, int width, int height)
	{
		Win[] ws = new Win[count];
		for (int i = 0; i < count; i++)
		{
			int k = i % (cols * rows);
			int c = k % cols, r = k / cols;
			// Integer division spreads the remainder: width 1000 over 3 columns gives edges 0,
			// 333, 666 and 1000, so the widths are 333, 333 and 334.
			int x0 = width * c / cols, x1 = width * (c + 1) / cols;
			int y0 = height * r / rows, y1 = height * (r + 1) / rows;
			ws[i] = new Win(x0, y0, x1 - x0, y1 - y0);
		}
		return ws;
	}
}

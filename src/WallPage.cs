using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Vwp19Control;

/// <summary>Layout and cropping of the nine wall outputs.</summary>
public sealed class WallPage : Page
{
	/// <summary>
	/// One tile per built-in layout plus the custom tile at the end.
	/// </summary>
	readonly Tile[] tiles = new Tile[Api.WallLayouts.Length + 1];
	readonly WindowEditor editor;
	readonly PresetCard presets;
	int layout;
	WallLayout custom;

	/// <summary>The extra tile that applies a layout of the owner's own choosing.</summary>
	int CustomIndex => tiles.Length - 1;
	WallLayout Current => layout == CustomIndex ? custom : Api.WallLayouts[layout];

	public WindowEditor Editor => editor;

	public WallPage(MainForm app) : base(app, "Video Wall", "Divide the input picture across the nine outputs.")
	{
		custom = ParseCustom(app.Settings.Get("WallCustom", "9x1"));
		Card l = AddCard(new Card("Layout"), 328);
		for (int i = 0; i < tiles.Length; i++)
		{
			int idx = i;
			if (i == CustomIndex)
			{
				tiles[i] = new Tile("Custom...", (g, r, sel) => Tile.DrawGrid(g, r, custom.Cols, custom.Rows, sel));
				tiles[i].Click += (s, e) => ChooseCustom();
			}
			else
			{
				WallLayout item = Api.WallLayouts[i];
				tiles[i] = new Tile(item.IsFull ? "Full screen" : item.Label, (g, r, sel) => Tile.DrawGrid(g, r, item.Cols, item.Rows, sel));
				tiles[i].Click += (s, e) => ChooseLayout(idx);
			}
			// Seven tiles per row, 96 px apart.
			l.Add(tiles[i], 12 + i % 7 * 96, 44 + (i / 7) * 92);
		}
		AddCard(RoutingCard("Output routing", "Choose which HDMI port each output shows.", 9, 9, "WallRoute", Api.SetWallRoute), RoutingCardHeight(9));
		editor = AddCard(new WindowEditor(app, "Crop & position", Api.WallWindows, false, "WallWin",
			(n, w) => Api.SetWallWindow(n, w.X, w.Y, w.W, w.H)), 520);
		editor.Reset = () => FitToLayout();
		editor.AddBezelControls(384);
		presets = AddCard(new PresetCard(app, "Wall presets", "WallPreset", Api.SaveWallPreset, Api.LoadWallPreset), 104);
		presets.Saved = RememberPreset;
		presets.Recalled = ShowPreset;

		// A stored index outside the tiles is clamped.
		layout = Math.Max(0, Math.Min(tiles.Length - 1, app.Settings.GetInt("WallLayout", 0)));
		WallLayout current = Current;
		// The even grid is used only for windows with no readable saved value.
		editor.Load(WindowEditor.Grid(Api.WallWindows, current.Cols, current.Rows, app.SourceWidth, app.SourceHeight));
		ShowLayout();
	}

	/// <summary>Reads a layout a person chose earlier; anything unreadable falls back to nine across.</summary>
	static WallLayout ParseCustom(string text)
	{
		string[] parts = (text ?? "").ToLowerInvariant().Split('x');
		// cols * rows may not exceed the nine outputs.
		if (parts.Length == 2 && int.TryParse(parts[0], out int cols) && int.TryParse(parts[1], out int rows)
			&& cols >= 1 && rows >= 1 && cols * rows <= Api.Outputs)
			return Api.CustomWallLayout(cols, rows);
		return Api.CustomWallLayout(9, 1);
	}

	public void ChooseLayout(int i)
	{
		WallLayout target = Api.WallLayouts[i];
		App.Send(Api.SetWallLayout(target), r =>
		{
			// A refused layout leaves the page and settings as they were.
			if (r != CommandResult.Ok) return;
			// The unit now squeezes its picture to fit for a moment. Don't place windows until it
			// has settled, or their crops are taken from frames it is about to throw away.
			Editor.LayoutChanged();
			layout = i;
			App.WallKnown = true;
			App.Settings.Set("WallLayout", i.ToString());
			ShowLayout();
			FitToLayout();
			// Held by the LayoutChanged call above, so it goes out once the unit has settled.
			editor.SendAllWindows();
		});
	}

	async void ChooseCustom()
	{
		int[] result = await Dialogs.CustomLayout(this, custom.Cols, custom.Rows);
		if (result != null) ApplyCustom(result[0], result[1]);
	}

	/// <summary>Applies a layout someone typed in, using their own saved name for it if there is one.</summary>
	public void ApplyCustom(int cols, int rows)
	{
		// A grid that matches a built-in layout goes through ChooseLayout and selects that tile.
		int known = Api.FindWallLayout(cols, rows);
		if (known >= 0) { ChooseLayout(known); return; }
		WallLayout wanted = Api.CustomWallLayout(cols, rows);
		App.Send(Api.SetWallLayout(wanted), r =>
		{
			if (r != CommandResult.Ok) return;
			Editor.LayoutChanged();
			custom = wanted;
			layout = CustomIndex;
			App.WallKnown = true;
			App.Settings.Set("WallLayout", CustomIndex.ToString());
			App.Settings.Set("WallCustom", cols + "x" + rows);
			ShowLayout();
			FitToLayout();
			// Held by the LayoutChanged call above, so it goes out once the unit has settled.
			editor.SendAllWindows();
		});
	}

	/// <summary>Remembers the crop and windows along with this layout. The unit keeps the windows
	/// of every layout separately, but it never reports back what it holds, so without saving them
	/// a recalled preset would leave this page showing somebody else's crop.</summary>
	public void RememberPreset(int n) => App.Settings.Set("WallPresetState" + n,
		layout + "|" + custom.Cols + "x" + custom.Rows + "|" + App.SourceWidth + "x" + App.SourceHeight + "|" + editor.WindowsText());

	public void ShowPreset(int n)
	{
		// The unit changes layout on recall, so sends are held from here on.
		editor.LayoutChanged();
		string[] note = App.Settings.Get("WallPresetState" + n, "").Split('|');
		string[] size = note.Length == 4 ? note[2].Split('x') : new string[0];
		Win[] wins = note.Length == 4 ? WindowEditor.ParseWindows(note[3], Api.WallWindows) : null;
		// Every one of the nine windows must parse; any missing part leaves the page unchanged.
		if (wins == null || Array.IndexOf(wins, null) >= 0 || !int.TryParse(note[0], out int i) || i < 0 || i >= tiles.Length
			|| size.Length != 2 || !int.TryParse(size[0], out int width) || !int.TryParse(size[1], out int height)
			|| width <= 0 || height <= 0)
		{
			App.Status("Recalled preset " + n + " (" + presets.PresetName(n) + "). It was not saved from this app, so Crop & position still shows the earlier layout: the unit cannot report what a preset holds. Save it here once to keep its layout.", Look.Warn);
			return;
		}
		layout = i;
		// The custom grid is restored even when the preset used a built-in layout, so the custom
		// tile keeps its label.
		custom = ParseCustom(note[1]);
		App.Settings.Set("WallLayout", layout.ToString());
		App.Settings.Set("WallCustom", custom.Cols + "x" + custom.Rows);
		ShowLayout();
		// The saved windows were in that source's pixels; another source is a different picture.
		double scaleW = (double)App.SourceWidth / width, scaleH = (double)App.SourceHeight / height;
		foreach (Win w in wins)
		{
			w.X = (int)Math.Round(w.X * scaleW);
			w.W = (int)Math.Round(w.W * scaleW);
			w.Y = (int)Math.Round(w.Y * scaleH);
			w.H = (int)Math.Round(w.H * scaleH);
		}
		// Shows and stores the windows without sending them.
		editor.SetWindows(wins);
		App.WallKnown = true;
		App.Status("Recalled preset " + n + " (" + presets.PresetName(n) + "). Its layout and windows are shown under Crop & position.", Look.Good);
	}

	/// <summary>After the source picture is replaced, the displays only refresh once the layout and
	/// windows are sent again. This puts the unit's wall back the way this page describes it.</summary>
	public bool ResendLayout()
	{
		// Nothing is sent unless the page's layout is known to match the unit.
		if (!App.WallKnown) return false;
		App.Send(Api.SetWallLayout(Current), r =>
		{
			if (r != CommandResult.Ok) return;
			App.WallKnown = true;
			// Held before the send below, so the windows wait for the unit to settle.
			editor.LayoutChanged();
			editor.SendAllWindows();
		});
		return true;
	}

	void FitToLayout()
	{
		WallLayout layout = Current;
		editor.SetWindows(WindowEditor.Grid(Api.WallWindows, layout.Cols, layout.Rows, App.SourceWidth, App.SourceHeight));
	}

	void ShowLayout()
	{
		for (int i = 0; i < tiles.Length; i++) tiles[i].Selected = i == layout;
		tiles[CustomIndex].Text = layout == CustomIndex ? custom.Label : "Custom...";
		WallLayout current = Current;
		editor.SetGrid(current.Cols, current.Rows);
		// SetVisibleCount clamps this to 1..9.
		editor.SetVisibleCount(current.Cols * current.Rows);
		// A custom layout sends all nine windows; a named one sends only the windows it shows.
		editor.SendAllCount = current.IsCustom ? Api.WallWindows : 0;
	}

	/// <summary>
	/// Preset names are reloaded each time the page is shown.
	/// </summary>
	public override void OnShown() => presets.RefreshNames();
}

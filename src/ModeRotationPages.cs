/*
 * Two pages for rotated output. RotationFixedPage shows one tile per catalogue layout, drawn by
 * DrawRotation. Clicking a tile sends that layout's one-based number, and only an Ok reply moves
 * the highlight and stores "RotLayout". RotationAnyPage hosts a window editor whose windows start
 * as a 3x2 grid over the source size. Both pages use the "RotPreset" key for their preset cards
 * and refresh preset names each time they are shown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>Rotation Fixed: ready-made rotated layouts. Picking one sends
/// SET ROT LAY n.</summary>
public sealed class RotationFixedPage : Page
{
    /// <summary>Catalogue captions in firmware order (command N is index N-1).</summary>
    static readonly string[] Captions =
    {
        "3x1 left", "3x1 centre", "3x1 right", "3x1",
        "3x2 left", "3x2 centre", "3x2 right", "3x2",
        "Pinwheel", "Hollow", "Cross",
    };

    /// <summary>Picture of a rotated layout within its canvas.</summary>
    static void DrawRotation(DrawingContext g, Avalonia.Rect r, int layout, bool selected)
    {
        // Layouts 0-7 are three-wide grids: 0-3 have one row and 4-7 have two. The value layout %
        // 4 picks the filled column, and 3 fills every cell. For example, layout 5 gives 2 rows
        // and ordering 1, so cells 1 and 4 (the centre column) are filled.
        if (layout < 8)
        {
            int rows = layout < 4 ? 1 : 2;
            int ordering = layout % 4;
            var filled = new bool[3 * rows];
            for (int c = 0; c < filled.Length; c++)
                filled[c] = ordering == 3 || c % 3 == ordering;
            Tile.DrawGrid(g, r, 3, rows, selected, filled);
            return;
        }
        g.FillRectangle(Brushes.White, r);
        // s is the unit square sized so a 4x3-unit figure fits r, and x0, y0 centre that figure.
        // For an 80x48 rect, s = min(20, 16) = 16, the figure is 64x48, and x0 = r.X + 8, y0 =
        // r.Y.
        double s = Math.Min(r.Width / 4, r.Height / 3), x0 = r.X + (r.Width - 4 * s) / 2, y0 = r.Y + (r.Height - 3 * s) / 2;
        Avalonia.Rect[] parts;
        // Shapes are given in units of s. Layout 8 and layout 9 have their own shapes, and any
        // other value draws the cross.
        if (layout == 8) // pinwheel
            parts = new Avalonia.Rect[]
            {
                new(x0 + s * 0.5, y0, s * 2, s), new(x0 + s * 2.5, y0, s, 2 * s), new(x0 + s * 1.5, y0 + s * 2, s * 2, s),
                new(x0 + s * 0.5, y0 + s, s, 2 * s), new(x0 + s * 1.5, y0 + s, s, s),
            };
        else if (layout == 9) // hollow square
            parts = new Avalonia.Rect[]
            {
                new(x0, y0, s * 2, s), new(x0 + s * 2, y0, s * 2, s),
                new(x0, y0 + s, s, s), new(x0 + s * 3, y0 + s, s, s),
                new(x0, y0 + s * 2, s * 2, s), new(x0 + s * 2, y0 + s * 2, s * 2, s),
            };
        else // cross
            parts = new Avalonia.Rect[]
            {
                new(x0 + s * 1.5, y0, s, s), new(x0, y0 + s, s * 1.5, s), new(x0 + s * 1.5, y0 + s, s, s),
                new(x0 + s * 2.5, y0 + s, s * 1.5, s), new(x0 + s * 1.5, y0 + s * 2, s, s),
            };
        var on = Look.Brush(Look.Accent);
        var line = new Pen(Brushes.White, 1);
        foreach (Avalonia.Rect p in parts)
            g.DrawRectangle(on, line, p);
    }

    /// <summary>
    /// One tile per catalogue layout; tile i stands for command number i + 1.
    /// </summary>
    readonly Tile[] tiles = new Tile[Api.RotationLayouts.Length];
    readonly PresetCard presets;

    public RotationFixedPage(MainForm app) : base(app, "Rotation Fixed",
        "Ready-made layouts that rotate all six outputs by 90°. Pick one, then assign the outputs.")
    {
        Body.Text(Api.RotationNote, 25, 66, Look.Small, Look.Warn);
        NextY = 96;

        var layout = AddCard(new Card("Layout"), 236);
        // The stored value is one-based. A missing setting gives 0 - 1 = -1, so no tile starts
        // selected.
        int chosen = app.Settings.GetInt("RotLayout", 0) - 1;
        for (int i = 0; i < tiles.Length; i++)
        {
            // Copied per iteration so each closure keeps its own index.
            int n = i;
            tiles[i] = new Tile(Captions[i], (g, r, sel) => DrawRotation(g, r, n, sel)) { Selected = i == chosen };
            tiles[i].Click += (_, _) => Choose(n);
            ToolTip.SetTip(tiles[i], (i + 1) + ". " + Api.RotationLayouts[i]);
            // Seven tiles per row at a 96 px pitch, with rows 92 px apart, so tile 7 begins the
            // second row.
            layout.Add(tiles[i], 12 + i % 7 * 96, 44 + i / 7 * 92);
        }

        AddCard(RoutingCard("Output routing", "Choose which cell of the source each rotated output shows.", 6, 6, "RotRoute",
            Api.SetRotationRoute), RoutingCardHeight(6));
        presets = AddCard(new PresetCard(app, "Rotation presets", "RotPreset", Api.SaveRotationPreset, Api.LoadRotationPreset,
            "This takes about 8 seconds."), 104);
    }

    void Choose(int i)
    {
        // Selection and the stored value change only on Ok, so a failed command leaves the
        // previous layout highlighted.
        App.Send(Api.SetRotationLayout(i + 1), r =>
        {
            if (r != CommandResult.Ok)
                return;
            App.Settings.Set("RotLayout", (i + 1).ToString());
            for (int j = 0; j < tiles.Length; j++)
                tiles[j].Selected = j == i;
        });
    }

    public override void OnShown()
    {
        // Names are re-read on every show so presets saved elsewhere appear.
        presets.RefreshNames();
    }
}

/// <summary>Rotation Any: six 0..359° rotated windows the user places orthogonally, then Apply.</summary>
public sealed class RotationAnyPage : Page
{
    readonly PresetCard presets;

    public RotationAnyPage(MainForm app) : base(app, "Rotation Any",
        "Place each of the six rotation windows yourself, at any angle from 0 to 359°.")
    {
        Body.Text(Api.RotationNote, 25, 66, Look.Small, Look.Warn);
        NextY = 96;
        var editor = AddCard(new WindowEditor(app, "Rotation windows", Api.RotationWindows, true, "RotWin",
            (n, w) => Api.SetRotationWindow(n, w.X, w.Y, w.W, w.H, w.Angle)), 392);
        // Reset rebuilds the grid from the source size at reset time, whereas the Load below uses
        // the size at construction.
        editor.Reset = () => editor.SetWindows(WindowEditor.Grid(Api.RotationWindows, 3, 2, App.SourceWidth, App.SourceHeight));
        editor.Load(WindowEditor.Grid(Api.RotationWindows, 3, 2, app.SourceWidth, app.SourceHeight));
        editor.Canvas.ShowGrid = false;
        presets = AddCard(new PresetCard(app, "Rotation presets", "RotPreset", Api.SaveRotationPreset, Api.LoadRotationPreset,
            "This takes about 8 seconds."), 104);
    }

    public override void OnShown()
    {
        presets.RefreshNames();
    }
}

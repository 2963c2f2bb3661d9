using System;
using Avalonia;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>Picture choice: the picture is the option, selection is border plus wash.</summary>
public class Tile : Painted
{
	private bool selected;
	/// <summary>
	/// This is called on every render with the thumb rectangle and the current selection, so it
	/// must only draw.
	/// </summary>
	public readonly Action<DrawingContext, Rect, bool> DrawThumb;

	public Tile(string caption, Action<DrawingContext, Rect, bool> drawThumb)
	{
		Text = caption;
		DrawThumb = drawThumb;
		Width = 92;
		Height = 86;
	}

	public bool Selected { get { return selected; } set { selected = value; InvalidateVisual(); } }

	public override void Render(DrawingContext g)
	{
		Backdrop(g);
		if (selected || Hover)
			g.DrawRectangle(Look.Brush(selected ? Look.Soft : Color.FromRgb(247, 248, 252)),
				null, Area, 8, 8);
		FormattedText caption = Look.Format(Text, Look.Small, selected ? Look.Accent : Look.Muted);
		g.DrawText(caption, new Avalonia.Point((Bounds.Width - caption.Width) / 2, 4));

		// The thumb leaves 14 on each side, 24 above for the caption and 10 below. At the default
		// 92 by 86 it is 64 by 52.
		Rect thumb = new Rect(14, 24, Bounds.Width - 28, Bounds.Height - 34);
		// The frame sits 2 outside the thumb so the picture never covers it.
		g.DrawRectangle(null, new Pen(Look.Brush(selected ? Look.Accent : Color.FromRgb(200, 206, 222)),
			selected ? 2 : 1), new Rect(thumb.X - 2, thumb.Y - 2, thumb.Width + 4, thumb.Height + 4));
		DrawThumb(g, thumb, selected);
	}

	/// <summary>
	/// A grid of cols by rows cells. With a highlight, the marked cells take the accent and
	/// the rest are white; without one, every cell follows the tile's selection.
	/// </summary>
	public static void DrawGrid(DrawingContext g, Rect r, int cols, int rows, bool selected,
		bool[]? highlight = null)
	{
		// cols and rows must be positive. A highlight is read row by row and needs at least cols
		// times rows entries.
		double w = r.Width / cols, h = r.Height / rows;
		IPen outline = new Pen(Look.Brush(highlight != null ? Look.Tile : Color.FromRgb(235, 238, 246)));
		for (int row = 0; row < rows; row++)
		{
			for (int col = 0; col < cols; col++)
			{
				bool on = highlight != null ? highlight[row * cols + col] : selected;
				Color fill = highlight != null
					? (on ? Look.Accent : Colors.White)
					: (on ? Look.Accent : Look.Tile);
				g.DrawRectangle(Look.Brush(fill), outline,
					new Rect(r.X + col * w, r.Y + row * h, w, h));
			}
		}
	}
}

/*
 * Draws a 176 by 40 sidebar entry: accent fill with a bold white label while selected, a hover
 * tint under the pointer and a pale fill otherwise.
 */
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>Sidebar entry, wide and rounded, with accent shading on the current page.</summary>
public class NavButton : Painted
{
	private bool selected;

	public NavButton(string text)
	{
		Text = text;
		Width = 176;
		Height = 40;
	}

	public bool Selected { get { return selected; } set { selected = value; InvalidateVisual(); } }

	public override void Render(DrawingContext g)
	{
		Backdrop(g);
		Color fill = selected ? Look.Accent : (Hover ? Look.SoftHover : Color.FromRgb(243, 244, 251));
		g.DrawRectangle(Look.Brush(fill), null, Area, 8, 8);
		FormattedText label = Look.Format(Text,
			selected ? Look.Bold : Look.Body, selected ? Colors.White : Look.Text);
		// The label sits 16 in from the left and is centred by its measured height, so a 20-high
		// label on the 40-high button starts at y 10.
		g.DrawText(label, new Avalonia.Point(16, (Bounds.Height - label.Height) / 2));
	}
}

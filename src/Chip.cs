/*
 * Draws a 28-high rounded toggle whose fill is the accent while selected, a hover tint under the
 * pointer and a soft tint otherwise, with its text centred in Style.
 */
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>Rounded toggle, filled with the accent while selected.</summary>
public class Chip : Painted
{
	private bool selected;

	public Chip(string text, double width)
	{
		Text = text;
		Width = width;
		Height = 28;
	}

	/// <summary>
	/// Setting Selected repaints every time, even when the value does not change.
	/// </summary>
	public bool Selected { get { return selected; } set { selected = value; InvalidateVisual(); } }
	public Look.TextStyle Style = Look.Body;

	public override void Render(DrawingContext g)
	{
		Backdrop(g);
		Color fill = selected ? Look.Accent : (Hover ? Look.SoftHover : Look.Soft);
		g.DrawRectangle(Look.Brush(fill), null, Area, 6, 6);
		Look.DrawCentered(g, Text, Style, selected ? Colors.White : Look.Text, Area);
	}
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>
/// A rounded button, drawn solid in the colours of its kind.
/// </summary>
public class PillButton : Painted
{
	private ButtonKind kind;

	public PillButton(string text, ButtonKind kind, double width)
	{
		Text = text;
		this.kind = kind;
		Width = width;
		Height = 32;
		Focusable = true;
		// Render draws the focus ring, so the theme's adorner is not wanted. It also stays behind
		// when the button is disabled while focused, and adding it again throws.
		FocusAdorner = null;
	}

	public ButtonKind Kind { get { return kind; } set { kind = value; InvalidateVisual(); } }

	public override void Render(DrawingContext g)
	{
		Backdrop(g);
		Color fill, ink;
		if (!IsEnabled)
		{
			fill = Color.FromRgb(236, 237, 242);
			ink = Color.FromRgb(160, 166, 180);
		}
		else if (kind == ButtonKind.Primary)
		{
			fill = Hover ? Look.AccentHover : Look.Accent;
			ink = Colors.White;
		}
		else if (kind == ButtonKind.Danger)
		{
			fill = Hover ? Color.FromRgb(0xfc, 0xde, 0xde) : Color.FromRgb(0xfd, 0xea, 0xea);
			ink = Look.Bad;
		}
		else
		{
			fill = Hover ? Look.SoftHover : Look.Soft;
			ink = Look.Accent;
		}
		g.DrawRectangle(Look.Brush(fill), null, Area, 7, 7);
		// The ring is inset by 3.5 so the one-pixel line falls on pixel centres inside the rounded
		// fill.
		if (IsFocused && IsKeyboardFocusWithin)
			g.DrawRectangle(null, new Pen(Look.Brush(Look.Text), 1)
				{ DashStyle = DashStyle.Dot, LineCap = PenLineCap.Square }, Area.Deflate(3.5), 4, 4);
		Look.DrawCentered(g, Text, Look.Bold, ink, Area);
	}

	// A focused button answers to the keyboard as well. The click itself comes from Painted.
	protected override void OnKeyUp(KeyEventArgs e)
	{
		// This fires on key up, as the pointer click fires on release. It is marked handled before
		// base sees the key.
		if (e.Key == Key.Space || e.Key == Key.Enter) { RaiseClick(); e.Handled = true; }
		base.OnKeyUp(e);
	}
}

using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>
/// Plain slider, no tick clutter, readout handled outside.
/// Arrow keys step by one (sixteen with PageUp/PageDown), Home and End jump to the ends.
/// The value moves as the knob does and means whatever the parent says it means.
/// </summary>
public class FlatSlider : Painted
{
	private int value;
	public int Minimum { get { return minimum; } set { minimum = value; InvalidateVisual(); } }
	public int Maximum { get { return maximum; } set { maximum = value; InvalidateVisual(); } }
	public int Value
	{
		get { return value; }
		set
		{
			// If Minimum is above Maximum, Minimum wins. Changing either bound does not re-clamp
			// the current value.
			int v = Math.Max(minimum, Math.Min(maximum, value));
			// Setting the same value is silent, so a drag that stays in one place raises
			// ValueChanged only once.
			if (v == this.value) return;
			this.value = v;
			InvalidateVisual();
			if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
		}
	}

	public event EventHandler ValueChanged;
	public event EventHandler Committed;

	private int maximum = 255;
	private int minimum;
	private bool dragging;

	public FlatSlider(double width)
	{
		Width = width;
		Height = 24;
		Focusable = true;
	}

	// The knob follows the pointer, so let go where you like.
	protected override bool ClicksOnRelease { get { return false; } }

	public void Commit() { if (Committed != null) Committed(this, EventArgs.Empty); }

	/// <summary>
	/// An empty range puts the knob at the left instead of dividing by zero. Value 64 in 0 to 255
	/// gives about 0.25.
	/// </summary>
	private double Fraction { get { return maximum == minimum ? 0 : (double)(value - minimum) / (maximum - minimum); } }

	private double TrackWidth { get { return Bounds.Width - TrackLeft * 2; } }

	/// <summary>
	/// The inset keeps the knob, radius 7 plus its pen, inside the bounds at either end.
	/// </summary>
	const double TrackLeft = 8;

	public override void Render(DrawingContext g)
	{
		Backdrop(g);
		double y = Bounds.Height / 2;
		double knob = TrackLeft + Fraction * TrackWidth;
		Color filled = IsEnabled ? Look.Accent : Look.Tile;
		g.DrawRectangle(Look.Brush(Color.FromRgb(222, 226, 240)), null,
			new Rect(TrackLeft, y - 3, TrackWidth, 6), 3, 3);
		if (knob > TrackLeft)
			g.DrawRectangle(Look.Brush(filled), null,
				new Rect(TrackLeft, y - 3, knob - TrackLeft, 6), 3, 3);
		g.DrawEllipse(Brushes.White, new Pen(Look.Brush(filled), 2), new Avalonia.Point(knob, y), 7, 7);
	}

	private void SetFromMouse(double mx)
	{
		// Math.Max guards a zero or negative track width. Track 256 wide, pointer at its middle: t
		// is 0.5, 0.5 times 255 is 127.5, and Math.Round's default to even gives 128.
		double t = (mx - TrackLeft) / Math.Max(1, TrackWidth);
		Value = minimum + (int)Math.Round(Math.Max(0, Math.Min(1, t)) * (maximum - minimum));
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		// Focus comes before the button check, so any click lets the arrow keys work afterwards.
		Focus();
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
		dragging = true;
		// Capture keeps moves and the release coming while the pointer is outside the control.
		e.Pointer.Capture(this);
		SetFromMouse(e.GetPosition(this).X);
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		if (dragging) SetFromMouse(e.GetPosition(this).X);
		base.OnPointerMoved(e);
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		// A release that ended no drag, such as from a right-button press, commits nothing.
		if (!dragging) return;
		dragging = false;
		e.Pointer.Capture(null);
		Commit();
	}

	private static bool IsStepKey(Key k)
	{
		return k == Key.Left || k == Key.Down || k == Key.Right ||
			k == Key.Up || k == Key.PageDown || k == Key.PageUp ||
			k == Key.Home || k == Key.End;
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Left: case Key.Down: Value = Value - 1; break;
			case Key.Right: case Key.Up: Value = Value + 1; break;
			case Key.PageDown: Value = Value - 16; break;
			case Key.PageUp: Value = Value + 16; break;
			case Key.Home: Value = minimum; break;
			case Key.End: Value = maximum; break;
			default: base.OnKeyDown(e); return;
		}
		e.Handled = true;
	}

	protected override void OnKeyUp(KeyEventArgs e)
	{
		// Committed fires when a drag ends or a step key is let go, not on every step
		// along the way.
		if (IsStepKey(e.Key)) Commit();
		base.OnKeyUp(e);
	}
}

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Vwp19Control;

/// <summary>
/// Editable number with its own stepper. A TextBox rather than a spinner: you
/// usually know the digits you want and do not want to click up sixty times.
/// Enter, Tab away, or the arrows in the box all commit.
/// </summary>
/// <remarks>
/// The up and down arrows sit inside the box rather than beside it and the two move as
/// one. Both are built from a plain TextBox and a hand-drawn pair of arrows.
/// </remarks>
public sealed class NumberBox : Grid
{
	private readonly TextBox box;
	private readonly Spin spin;
	private int value;
	private int minimum;
	private int maximum;

	public event EventHandler ValueChanged;

	public NumberBox(double width, int min, int max, int value)
	{
		minimum = min;
		maximum = max;
		// The start value is clamped quietly, and the constructor never raises ValueChanged.
		this.value = Math.Max(min, Math.Min(max, value));
		Width = width;
		Height = 28;

		// Invariant culture on both sides keeps the shown text parseable by TakeText.
		box = Look.Box(this.value.ToString(CultureInfo.InvariantCulture), width);
		// The arrow is pinned to the right edge, so the figure gives it a clear strip
		// rather than running underneath it.
		box.Padding = new Thickness(7, 4, 24, 4);
		box.HorizontalContentAlignment = HorizontalAlignment.Center;
		// Tabbing away or clicking elsewhere commits what has been typed, so a half-typed
		// number that is not Enter is not lost either.
		box.LostFocus += delegate { TakeText(); };
		box.AddHandler(KeyDownEvent, delegate(object s, KeyEventArgs e)
		{
			if (e.Key == Key.Enter) { TakeText(); e.Handled = true; }
			// Up and down with the box focused step it. Tunnel, so the keys reach this
			// handler before the box itself acts on them.
			else if (e.Key == Key.Up) { TakeText(); Value = Value + 1; e.Handled = true; }
			else if (e.Key == Key.Down) { TakeText(); Value = Value - 1; e.Handled = true; }
		}, RoutingStrategies.Tunnel);

		spin = new Spin { Width = 20, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 2, 2) };
		// Typed text is taken first, so typing 40 and clicking up gives 41, not the old value plus
		// one.
		spin.Step += delegate(int direction) { TakeText(); Value = Value + direction; };

		Children.Add(box);
		Children.Add(spin);

		// The wheel steps it too. Only while the box has focus, so scrolling a form
		// does not change a number by accident.
		PointerWheelChanged += delegate(object s, PointerWheelEventArgs e)
		{
			if (!box.IsFocused) return;
			TakeText();
			// Each wheel notch steps by one whatever the size of Delta.
			Value = Value + (e.Delta.Y > 0 ? 1 : -1);
			e.Handled = true;
		};
	}

	/// <summary>
	/// Only a raised bound re-clamps the value. Nothing checks that Minimum stays at or below
	/// Maximum.
	/// </summary>
	public int Minimum { get { return minimum; } set { minimum = value; if (this.value < value) Value = value; } }
	public int Maximum { get { return maximum; } set { maximum = value; if (this.value > value) Value = value; } }

	public int Value
	{
		get { return value; }
		set
		{
			int v = Math.Max(minimum, Math.Min(maximum, value));
			string shown = v.ToString(CultureInfo.InvariantCulture);
			// The text is rewritten before the early return, so typing 999 with a maximum of 255
			// shows 255 even when the value was already 255.
			if (box.Text != shown) box.Text = shown;
			if (v == this.value) return;
			this.value = v;
			if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
		}
	}

	private void TakeText()
	{
		// Trimming is needed because AllowLeadingSign alone rejects surrounding spaces. Decimals,
		// group separators and numbers too large for an int all fail to parse, and the last good
		// value comes back.
		string t = (box.Text ?? "").Trim();
		int parsed;
		if (int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsed))
			Value = parsed;
		else
			box.Text = value.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The pair of arrows, drawn flat. A click steps once and holding it repeats.
	/// </summary>
	private sealed class Spin : Control
	{
		/// <summary>
		/// The value is 1 for the upper arrow, -1 for the lower, and 0 for neither. held uses the
		/// same codes, with 0 when nothing is pressed.
		/// </summary>
		private int hot;
		private int held;
		private readonly DispatcherTimer repeat = new DispatcherTimer();

		public event Action<int> Step;

		public Spin()
		{
			Cursor = new Cursor(StandardCursorType.Hand);
			// The first repeat comes after 400 ms and later ones every 60 ms. A tick after release
			// does nothing.
			repeat.Tick += delegate { repeat.Interval = TimeSpan.FromMilliseconds(60); if (held != 0 && Step != null) Step(held); };
		}

		/// <summary>
		/// The exact middle counts as the lower arrow.
		/// </summary>
		private int Half(Point p) { return p.Y < Bounds.Height / 2 ? 1 : -1; }

		public override void Render(DrawingContext g)
		{
			double w = Bounds.Width, h = Bounds.Height, half = h / 2;
			g.FillRectangle(Brushes.Transparent, new Rect(0, 0, w, h));
			// What is under the pointer is filled, so the two arrows read as two buttons
			// rather than one control with a highlight laid over it.
			if (hot != 0)
				g.DrawRectangle(Look.Brush(Look.Soft), null, new Rect(0, hot > 0 ? 0 : half, w, half), 3, 3);
			Pen stroke = new Pen(Look.Brush(IsEffectivelyEnabled ? Look.Text : Look.Tile), 1.3);
			double cx = w / 2, a = 3.5;
			// The chevrons are drawn as lines.
			g.DrawLine(stroke, new Point(cx - a, half / 2 + 1.5), new Point(cx, half / 2 - 2));
			g.DrawLine(stroke, new Point(cx, half / 2 - 2), new Point(cx + a, half / 2 + 1.5));
			g.DrawLine(stroke, new Point(cx - a, half + half / 2 - 1.5), new Point(cx, half + half / 2 + 2));
			g.DrawLine(stroke, new Point(cx, half + half / 2 + 2), new Point(cx + a, half + half / 2 - 1.5));
		}

		protected override void OnPointerMoved(PointerEventArgs e)
		{
			int h = Half(e.GetPosition(this));
			if (h != hot) { hot = h; InvalidateVisual(); }
			base.OnPointerMoved(e);
		}

		protected override void OnPointerExited(PointerEventArgs e)
		{
			hot = 0; InvalidateVisual();
			base.OnPointerExited(e);
		}

		protected override void OnPointerPressed(PointerPressedEventArgs e)
		{
			base.OnPointerPressed(e);
			if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
			held = Half(e.GetPosition(this));
			e.Pointer.Capture(this);
			if (Step != null) Step(held);
			// The delay is reset on each press because an earlier hold left the timer at 60 ms.
			repeat.Interval = TimeSpan.FromMilliseconds(400);
			repeat.Start();
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			// With the pointer captured, a release anywhere ends the repeat.
			held = 0;
			repeat.Stop();
			e.Pointer.Capture(null);
		}
	}
}

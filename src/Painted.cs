using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>
/// Base for the hand-painted controls. Everything a control needs from Avalonia is here
/// once: painting them flat, taking the pointer, and remembering that they have it.
/// </summary>
/// <remarks>
/// Every control fills its whole bounds before it draws, so the whole area takes the
/// pointer and not just the parts that are painted.
/// </remarks>
public abstract class Painted : Control
{
	protected bool Hover;

	public event EventHandler Click;

	private string text = "";

	protected Painted() { Cursor = new Cursor(StandardCursorType.Hand); }

	public string Text
	{
		get { return text; }
		// Null becomes empty, so Render and measuring never see a null string.
		set { text = value ?? ""; InvalidateVisual(); }
	}

	protected Rect Area { get { return new Rect(0, 0, Bounds.Width, Bounds.Height); } }

	/// <summary>
	/// A transparent fill still counts for hit testing, so a control that skips this call takes the
	/// pointer only where it has painted something.
	/// </summary>
	protected void Backdrop(DrawingContext g) { g.FillRectangle(Brushes.Transparent, Area, 0); }

	protected override void OnPointerEntered(PointerEventArgs e)
	{
		Hover = true;
		InvalidateVisual();
		base.OnPointerEntered(e);
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		Hover = false;
		InvalidateVisual();
		base.OnPointerExited(e);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == IsEnabledProperty || change.Property == IsFocusedProperty || change.Property == IsKeyboardFocusWithinProperty)
			InvalidateVisual();
	}

	/// <summary>
	/// Most of these are buttons, which fire when the button comes back up rather than
	/// when it goes down, so backing out of a press costs nothing. Override in anything
	/// that should follow the pointer instead: a dragged slider has to follow it.
	/// </summary>
	protected virtual bool ClicksOnRelease { get { return true; } }

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		// Only a left-button press fires Click. Controls that follow the pointer themselves opt
		// out here.
		if (!ClicksOnRelease || e.InitialPressMouseButton != MouseButton.Left) return;
		Point position = e.GetPosition(this);
		// The edges count as inside. A release dragged off the control does not fire, which is how
		// a press is backed out of.
		if (position.X >= 0 && position.Y >= 0 && position.X <= Bounds.Width && position.Y <= Bounds.Height)
			RaiseClick();
	}

	/// <summary>Fires Click as a press would, if the control is enabled.</summary>
	public void RaiseClick() { if (IsEnabled && Click != null) Click(this, EventArgs.Empty); }
}

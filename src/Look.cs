namespace Vwp19Control;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

/// The shared appearance: colours, text styles and small control factories.
public static class Look
{
	/// <summary>
	/// A new brush on every call.
	/// </summary>
	public static IBrush Brush(Color c) => new SolidColorBrush(c);

	public static FormattedText Format(string text, TextStyle style, Color color)
	{
		// Null text draws as empty. The invariant culture keeps text shaping the same on every
		// locale.
		return new FormattedText(text ?? "", System.Globalization.CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			new Typeface(style.Mono ? MonoFamily : Family, FontStyle.Normal, style.Weight, FontStretch.Normal),
			style.Size, Brush(color));
	}

	/// Draws a string centred in a rectangle.
	public static void DrawCentered(DrawingContext g, string text, TextStyle style, Color color, Rect r)
	{
		var f = Format(text, style, color);
		// Half the spare room goes on each side. When the text is larger than the rectangle, the
		// offset turns negative and the text spills equally both ways.
		g.DrawText(f, new Point(r.X + (r.Width - f.Width) / 2, r.Y + (r.Height - f.Height) / 2));
	}

	public static TextBlock Label(string text, TextStyle style, Color color)
	{
		var tb = new TextBlock { Text = text, FontSize = style.Size, FontWeight = style.Weight, Foreground = Brush(color) };
		if (style.Mono) tb.FontFamily = MonoFamily;
		return tb;
	}

	/// A combo box that does not refire its own handler when the list is filled in.
	public static Combo Combo(string[]? items, double width)
	{
		// Height 28 matches Box, so combos and text boxes line up in a row.
		var c = new Combo { Width = width, Height = 28, MinHeight = 28, FontSize = 12, Padding = new Thickness(8, 0, 0, 0),
			MaxDropDownHeight = 420, Foreground = Brush(Text) };
		// Without items the list stays empty until Fill is called.
		if (items != null) c.ItemsSource = items;
		return c;
	}

	public static NumberBox Number(double width, int min, int max, int value) => new(width, min, max, value);

	public static TextBox Box(string text, double width)
	{
		return new TextBox { Text = text, Width = width, Height = 28, MinHeight = 28, FontSize = 12,
			Padding = new Thickness(7, 4), VerticalContentAlignment = VerticalAlignment.Center };
	}

	/// The prefix followed by 1-based numbers, as many as asked for.
	public static string[] Numbered(string prefix, int count)
	{
		var s = new string[count];
		// Numbered("Window ", 3) gives "Window 1", "Window 2", "Window 3". A count of 0 gives an
		// empty array; a negative count throws.
		for (var i = 0; i < count; i++) s[i] = prefix + (i + 1);
		return s;
	}

	public sealed class TextStyle
	{
		public readonly double Size;
		public readonly FontWeight Weight;
		public readonly bool Mono;
		public TextStyle(double size, FontWeight weight, bool mono = false)
		{
			Size = size; Weight = weight; Mono = mono;
		}
	}

	public static readonly TextStyle Body = new(12, FontWeight.Normal);
	public static readonly TextStyle Small = new(11, FontWeight.Normal);
	public static readonly TextStyle Bold = new(12, FontWeight.SemiBold);
	public static readonly TextStyle H2 = new(15, FontWeight.SemiBold);
	public static readonly TextStyle H1 = new(20, FontWeight.SemiBold);
	public static readonly TextStyle Mono = new(12, FontWeight.Normal, true);
	/// <summary>
	/// Not readonly, so it can be replaced at startup. Format reads it on each call.
	/// </summary>
	public static FontFamily Family = FontFamily.Default;
	public static readonly FontFamily MonoFamily =
		new(OperatingSystem.IsMacOS() ? "Menlo" : OperatingSystem.IsWindows() ? "Consolas" : "monospace");

	public static readonly Color Frame = Color.FromRgb(221, 223, 232);
	public static readonly Color Page = Color.FromRgb(242, 243, 249);
	public static readonly Color Card = Colors.White;
	public static readonly Color Soft = Color.FromRgb(234, 237, 252);
	public static readonly Color SoftHover = Color.FromRgb(222, 226, 250);
	public static readonly Color Accent = Color.FromRgb(86, 101, 242);
	public static readonly Color AccentHover = Color.FromRgb(70, 85, 228);
	public static readonly Color Text = Color.FromRgb(34, 48, 74);
	public static readonly Color Muted = Color.FromRgb(112, 122, 142);
	public static readonly Color Border = Color.FromRgb(218, 222, 236);
	public static readonly Color Tile = Color.FromRgb(170, 180, 204);
	public static readonly Color Good = Color.FromRgb(30, 150, 84);
	public static readonly Color Bad = Color.FromRgb(206, 56, 56);
	public static readonly Color Warn = Color.FromRgb(214, 130, 20);

	/// Pastel colours for the nine windows: red, green, blue, yellow, magenta, cyan, orange, violet and olive.
	public static readonly Color[] WindowColors =
	{
		Color.FromRgb(250, 120, 110), Color.FromRgb(110, 220, 110), Color.FromRgb(120, 125, 250),
		Color.FromRgb(250, 240, 110), Color.FromRgb(240, 110, 240), Color.FromRgb(110, 240, 240),
		Color.FromRgb(250, 175, 90), Color.FromRgb(170, 140, 240), Color.FromRgb(160, 200, 120)
	};
}

/// A combo box that announces only a repick by the user. Filling the list, setting the
/// selection from the device, or repicking the same entry must not refire the handler.
public sealed class Combo : ComboBox
{
	/// <summary>
	/// Set while the code itself changes the list or selection, so only user picks are announced.
	/// </summary>
	private bool quiet;
	public event Action? UserChanged;

	/// <summary>
	/// Uses the ComboBox theme; without this the subclass would find no template.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(ComboBox);

	public Combo()
	{
		SelectionChanged += (_, _) => { if (!quiet) UserChanged?.Invoke(); };
	}

	// Picking the entry already shown drops the list, selects nothing, and fires no
	// SelectionChanged, so remember what was pressed and repick it when the press ends.
	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		// Read before base handling, which may change the selection.
		var before = SelectedIndex;
		var pressed = -1;
		// The item under the pointer, counting the source itself.
		var item = (e.Source as Visual)?.FindAncestorOfType<ComboBoxItem>(true);
		if (IsDropDownOpen && item != null) pressed = IndexFromContainer(item);
		base.OnPointerReleased(e);
		// Repick only when the press landed on the entry already selected and nothing changed. Any
		// other pick has already raised SelectionChanged.
		if (pressed >= 0 && pressed == before && SelectedIndex == before) Repick();
	}

	public void Repick() { if (!quiet && SelectedIndex >= 0) UserChanged?.Invoke(); }

	public void Fill(System.Collections.IEnumerable items, int index)
	{
		quiet = true;
		// The finally clears quiet even if setting throws. Otherwise later user picks would go
		// unannounced.
		try { ItemsSource = items; SelectedIndex = index; }
		finally { quiet = false; }
	}

	public void Set(int index)
	{
		quiet = true;
		try { SelectedIndex = index; }
		finally { quiet = false; }
	}
}

/// A child canvas laid out in the same pixel space the pages were designed in.
public class Board : Canvas
{
	public T Add<T>(T child, double x, double y) where T : Control
	{
		SetLeft(child, x);
		SetTop(child, y);
		Children.Add(child);
		// Returns the child with its own type so callers can keep a typed reference.
		return child;
	}

	public TextBlock Text(string text, double x, double y, Look.TextStyle style, Color color)
		=> Add(Look.Label(text, style, color), x, y);

	public TextBlock Text(string text, double x, double y, Look.TextStyle style) => Text(text, x, y, style, Look.Text);
}

/// A rounded white panel holding a board of controls, with an optional title.
public class Card : Border
{
	public readonly Board Body = new();
	public Card(string? title)
	{
		Background = Look.Brush(Look.Card);
		BorderBrush = Look.Brush(Look.Border);
		BorderThickness = new Thickness(1);
		CornerRadius = new CornerRadius(12);
		// Clipping keeps children inside the rounded corners.
		ClipToBounds = true;
		Child = Body;
		// A null or empty title adds no heading.
		if (!string.IsNullOrEmpty(title)) Body.Text(title, 16, 13, Look.H2, Look.Text);
	}

	public T Add<T>(T child, double x, double y) where T : Control => Body.Add(child, x, y);
	public TextBlock Text(string text, double x, double y, Look.TextStyle s, Color c) => Body.Text(text, x, y, s, c);
}

namespace Vwp19Control;

/// <summary>
/// A window's position, size and angle.
/// </summary>
public sealed class Win
{
	public int X, Y, W, H, Angle;

	public Win(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }

	/// <summary>
	/// Dividing by 2.0 keeps the half for odd sizes. X 10 with W 5 gives 12.5.
	/// </summary>
	public double CenterX { get { return X + W / 2.0; } }
	public double CenterY { get { return Y + H / 2.0; } }
}

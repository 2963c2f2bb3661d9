using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Vwp19Control
{
    /// <summary>
    /// The per-window layout designer. Draws the source picture, letterboxed to
    /// the source's own aspect ratio, with the window rectangles over it, and
    /// lets them be dragged to move or resize them.
    /// </summary>
    public class WindowCanvas : Control
    {
        public Win[] Windows = new Win[0];
        public int SourceWidth = 1920;
        public int SourceHeight = 1080;
        public int GridCols = 1;
        public int GridRows = 1;
        public bool ShowGrid;

        // The windows aren't constrained to tile the source - a window can
        // overlap another.

        private int selected;

        enum Drag { None, Move, Resize }
        private Drag drag;
        private Point dragStart;
        private int originX, originY, originW, originH;

        public event EventHandler SelectedChanged;
        public event EventHandler WindowEdited;
        public event EventHandler WindowCommitted;

        public WindowCanvas()
        {
            // Default size, 16:9.
            Width = 416;
            Height = 234;

            ClipToBounds = true;
            Focusable = true;
        }

        public int Selected
        {
            get { return selected; }
            set { selected = value; InvalidateVisual(); }
        }

        public void Invalidate() { InvalidateVisual(); }

        /// <summary>Where the source picture sits in the control,
        /// letterboxed rather than stretched.</summary>
        Rect Picture
        {
            get
            {
                // Math.Max keeps a zero height from dividing by zero. The picture first fills the
                // width, and falls back to the full height when that would be too tall. A 1080 x
                // 1920 source in a 416 x 234 control becomes about 132 x 234, starting about 142
                // pixels from the left.
                double aspect = (double)SourceWidth / Math.Max(1, SourceHeight);
                double w = Bounds.Width, h = w / aspect;
                if (h > Bounds.Height) { h = Bounds.Height; w = h * aspect; }
                return new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h);
            }
        }

        /// <summary>Pixels per source pixel.</summary>
        double Zoom { get { return Picture.Width / Math.Max(1, SourceWidth); } }

        /// <summary>
        /// This is the inverse of the drawing transform. A point outside the picture maps to
        /// negative or beyond-source coordinates, and nothing here clamps it.
        /// </summary>
        Point ToSource(Point pt)
        {
            Rect p = Picture;
            return new Point((pt.X - p.X) / Zoom, (pt.Y - p.Y) / Zoom);
        }

        // ---------------------------------------------------------------- draw

        public override void Render(DrawingContext g)
        {
            g.FillRectangle(Look.Brush(Color.FromRgb(24, 26, 34)), new Rect(0, 0, Bounds.Width, Bounds.Height));

            Rect pic = Picture;
            g.FillRectangle(Brushes.Black, pic);

            if (ShowGrid && (GridCols > 1 || GridRows > 1))
            {
                Pen thin = new Pen(Look.Brush(Color.FromRgb(70, 76, 96)));
                thin.DashStyle = DashStyle.Dash;
                // Lines fall at equal fractions of the picture, c / GridCols of its width. They
                // only mark the grid and don't constrain the windows.
                for (int c = 1; c < GridCols; c++)
                    g.DrawLine(thin, new Point(pic.X + pic.Width * c / GridCols, pic.Y), new Point(pic.X + pic.Width * c / GridCols, pic.Bottom));
                for (int r = 1; r < GridRows; r++)
                    g.DrawLine(thin, new Point(pic.X, pic.Y + pic.Height * r / GridRows), new Point(pic.Right, pic.Y + pic.Height * r / GridRows));
            }

            // Two passes, so the selected window is always drawn on top of its
            // neighbours - windows can overlap, and the one you're editing has
            // to stay visible.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < Windows.Length; i++)
                    if ((i == selected) == (pass == 1))
                        DrawWindow(g, i, pic);

            // The source's own edge.
            g.DrawRectangle(null, new Pen(Look.Brush(Color.FromRgb(90, 96, 120))), new Rect(pic.X + 0.5, pic.Y + 0.5, pic.Width - 1, pic.Height - 1));
            FormattedText dims = Look.Format(SourceWidth + " x " + SourceHeight, Look.Small, Color.FromRgb(150, 156, 176));
            g.DrawText(dims, new Point(pic.Right - dims.Width - 5, pic.Bottom - dims.Height - 3));
        }

        void DrawWindow(DrawingContext g, int i, Rect pic)
        {
            Win w = Windows[i];
            if (w == null) return;
            double z = Zoom;

            // A rotated window's width/height describes its own un-rotated frame,
            // and its centre is where it appears - so draw them in their own
            // rotated coordinate space, centred on that point.
            double bw = w.W * z, bh = w.H * z;
            // Rotation is applied before translation, so the rectangle turns about its own centre
            // and then moves to the centre's place on screen.
            double cx = pic.X + w.CenterX * z, cy = pic.Y + w.CenterY * z;
            using (g.PushTransform(Matrix.CreateRotation(w.Angle * Math.PI / 180.0) * Matrix.CreateTranslation(cx, cy)))
            {
                Rect r = new Rect(-bw / 2, -bh / 2, bw, bh);
                // Colours repeat once there are more windows than colours.
                Color fill = Look.WindowColors[i % Look.WindowColors.Length];
                bool on = i == selected;
                g.DrawRectangle(Look.Brush(Color.FromArgb((byte)(on ? 235 : 185), fill.R, fill.G, fill.B)),
                    new Pen(Look.Brush(on ? Colors.White : Color.FromRgb(40, 40, 40)), on ? 2 : 1), r);

                // The resize handle is drawn only where HitTest can report it: on the selected,
                // unrotated window.
                if (on && w.Angle == 0)
                    g.FillRectangle(Brushes.White, new Rect(r.Right - 7, r.Bottom - 7, 7, 7));

                // A dot marks the window's top edge, so its orientation shows however it's rotated.
                g.DrawEllipse(Look.Brush(Color.FromArgb(200, 20, 20, 20)), null, new Point(0, r.Y + 6), 3, 3);

                // Label size follows the window's smaller side, kept between 9 and 21. A 640 x 360
                // window at zoom 0.217 gives 78 / 2.4, about 32, so 21.
                double textSize = Math.Max(9, Math.Min(21, Math.Min(bw, bh) / 2.4));
                Look.DrawCentered(g, (i + 1).ToString(), new Look.TextStyle(textSize, FontWeight.SemiBold, false), Color.FromRgb(30, 30, 30), r);
            }
        }

        // ---------------------------------------------------------------- input

        /// <summary>Hit-tests in topmost-first order, so the higher-numbered window
        /// wins where two overlap. The selected one wins outright - without that,
        /// reaching for its handle would grab whichever happened to sit
        /// underneath instead.</summary>
        int HitTest(Point pt, out bool onHandle)
        {
            onHandle = false;
            Point s = ToSource(pt);
            // The handle is 10 screen pixels converted to source pixels; at 416 pixels across a
            // 1920 source, zoom is about 0.217 and that is about 46. The floor on zoom keeps a
            // collapsed control from dividing by zero.
            double handle = 10 / Math.Max(0.01, Zoom);

            int[] order = new int[Windows.Length];
            int n = 0;
            // Selected may be -1 or out of range, and it then takes no first slot.
            if (selected >= 0 && selected < Windows.Length) order[n++] = selected;
            for (int i = Windows.Length - 1; i >= 0; i--)
                if (i != selected) order[n++] = i;

            for (int k = 0; k < n; k++)
            {
                int i = order[k];
                Win w = Windows[i];
                if (w == null) continue;

                // Test in the window's own un-rotated frame, where it really is a
                // W x H rectangle around its centre.
                double a = -w.Angle * Math.PI / 180.0;
                // Rotating the offset by the negated angle undoes the window's rotation.
                double dx = s.X - w.CenterX, dy = s.Y - w.CenterY;
                double lx = dx * Math.Cos(a) - dy * Math.Sin(a);
                double ly = dx * Math.Sin(a) + dy * Math.Cos(a);

                if (Math.Abs(lx) <= w.W / 2.0 && Math.Abs(ly) <= w.H / 2.0)
                {
                    onHandle = (i == selected && w.Angle == 0 && lx > w.W / 2.0 - handle && ly > w.H / 2.0 - handle);
                    return i;
                }
            }
            return -1;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            bool onHandle;
            Point pt = e.GetPosition(this);
            int hit = HitTest(pt, out onHandle);
            // A press on empty picture keeps the current selection and starts no drag.
            if (hit < 0) return;

            if (hit != selected) { selected = hit; if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty); }

            Win w = Windows[hit];
            drag = onHandle ? Drag.Resize : Drag.Move;
            // The start point and original geometry are kept so that each move applies the whole
            // delta to the original values. Rounding then never accumulates over a drag.
            dragStart = ToSource(pt);
            originX = w.X; originY = w.Y; originW = w.W; originH = w.H;
            // Capture keeps moves and the release coming when the pointer leaves the control
            // mid-drag.
            e.Pointer.Capture(this);
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            Point pt = e.GetPosition(this);

            if (drag == Drag.None)
            {
                bool onHandle;
                int hit = HitTest(pt, out onHandle);
                Cursor = new Cursor(onHandle ? StandardCursorType.BottomRightCorner : hit >= 0 ? StandardCursorType.SizeAll : StandardCursorType.Arrow);
                return;
            }

            Point p = ToSource(pt);
            // Deltas are whole source pixels, whatever the zoom.
            int dx = (int)Math.Round(p.X - dragStart.X);
            int dy = (int)Math.Round(p.Y - dragStart.Y);
            Win w = Windows[selected];

            if (drag == Drag.Move)
            {
                // The first clamp keeps X within half the window's width of either edge, and Y
                // likewise.
                w.X = Clamp(originX + dx, -w.W / 2, SourceWidth - w.W / 2);
                w.Y = Clamp(originY + dy, -w.H / 2, SourceHeight - w.H / 2);

                // An unrotated window stays wholly on the source; a rotated one
                // may hang up to half off it.
                if (w.Angle == 0)
                {
                    // Math.Max keeps the upper bound at least 0, so a window bigger than the
                    // source pins to 0.
                    w.X = Clamp(w.X, 0, Math.Max(0, SourceWidth - w.W));
                    w.Y = Clamp(w.Y, 0, Math.Max(0, SourceHeight - w.H));
                }
            }
            else
            {
                // At least 16 source pixels, and no further than the source's edge.
                w.W = Clamp(originW + dx, 16, SourceWidth - w.X);
                w.H = Clamp(originH + dy, 16, SourceHeight - w.Y);
            }

            InvalidateVisual();
            // WindowEdited fires on every move of a drag; WindowCommitted fires once, on release.
            if (WindowEdited != null) WindowEdited(this, EventArgs.Empty);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // A release with no drag in progress, such as after a press on empty picture, raises
            // nothing.
            if (drag == Drag.None) return;
            drag = Drag.None;
            e.Pointer.Capture(null);
            if (WindowCommitted != null) WindowCommitted(this, EventArgs.Empty);
        }

        /// <summary>
        /// When hi is below lo, a value under lo still returns lo and any other value returns hi.
        /// </summary>
        static int Clamp(int v, int lo, int hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}

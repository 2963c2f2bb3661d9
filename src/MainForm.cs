/*
 * Builds the program's single window and routes commands and device events between the pages and
 * the Telnet connection. The constructor docks a header, status bar, left column and output column
 * around one panel where every page is stacked and shown one at a time by visibility. Device
 * events are passed through Ui so their handlers touch controls on the UI thread, and they are
 * logged on the console page. Send and SendAll queue commands, report each result on the status
 * bar and clear WallKnown after a successful command that changes the wall. Settings keep the
 * host, the open page, the source size and the output names between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Vwp19Control
{
    // The whole front end: one window, a top frame with the title, a left column
    // with connection and navigation, the page on the right, an OUTPUT list beside
    // it, and a status bar at the very bottom.
    public sealed class MainForm : Window
    {
        public readonly TelnetClient Device = new TelnetClient();
        public readonly Settings Settings = new Settings();

        /// <summary>
        /// navButtons and pages are parallel lists: entry i of one belongs to entry i of the other.
        /// ShowPage indexes both with the same i, so they must stay the same length and in the same
        /// order.
        /// </summary>
        private readonly List<NavButton> navButtons = new List<NavButton>();
        private readonly List<Page> pages = new List<Page>();
        /// <summary>
        /// Every page lives in this one panel and only its visibility changes, so a page keeps its
        /// state while another is shown.
        /// </summary>
        private readonly Panel pageHost = new Panel();
        /// <summary>
        /// Held apart from the page list because the constructor's device handlers,
        /// OnConnectionChanged and Send append to it directly.
        /// </summary>
        private ConsolePage console;

        private TextBox hostBox;
        private PillButton connectButton;
        private PillButton findButton;
        private TextBlock connState;
        private Ellipse connDot;
        private TextBlock statusText;
        private TextBlock busyText;
        /// <summary>
        /// True from the moment a connect is queued until its worker reports back on the UI thread.
        /// While true, a second connect is ignored and the host box and both buttons are disabled.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// Set when the window closes. Ui checks it so that work arriving afterwards is dropped
        /// instead of touching a closed window.
        /// </summary>
        private bool closed;

        // Whether this program knows what is currently shown on the wall. It turns
        // false when the connection changes and after any command that changes the
        // wall.
        public bool WallKnown = false;

        /// <summary>
        /// SetOutputName cuts longer names to this length, so a 20-character name is stored as its
        /// first 16 characters.
        /// </summary>
        public const int MaxOutputName = 16;

        /// <summary>
        /// Both start at 0. SetSourceSize never accepts a value below 16, so its first call always
        /// differs from the current size and stores a value.
        /// </summary>
        public int SourceWidth { get; private set; }
        public int SourceHeight { get; private set; }

        /// <summary>
        /// The first entry is the default when no size has been saved. Each entry uses the "W x H"
        /// form that SetSourceSize parses.
        /// </summary>
        public static readonly string[] SourceSizes =
        {
            "1920 x 1080",
            "3840 x 2160",
            "4096 x 2160",
            "1280 x 720",
        };

        /// <summary>
        /// Raised only when SetSourceSize is called with notify true and the size actually changes.
        /// </summary>
        public event EventHandler SourceSizeChanged;

        public MainForm()
        {
            Title = AppInfo.Title;
            Width = 1380;
            Height = 900;
            MinWidth = 1180;
            MinHeight = 760;
            FontSize = 12;
            Foreground = Look.Brush(Look.Text);
            Background = Look.Brush(Look.Frame);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The icon comes from an embedded resource. If it is missing or cannot be read, the
            // window keeps its default icon.
            try { var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png"); if (icon != null) Icon = new WindowIcon(icon); }
            catch { }

            // Runs before any control exists, so notify is false. It also writes the parsed size
            // back to Settings, saving it in the normal "W x H" form.
            SetSourceSize(Settings.Get("SourceSize", SourceSizes[0]), false);

            // Order matters here: a DockPanel gives edge space in the order children are added.
            // The header and status bar go first so they span the full width, and pageHost goes
            // last so LastChildFill gives it the space that remains.
            var surface = new DockPanel { LastChildFill = true };
            var header = BuildHeader();
            var statusBar = BuildStatusBar();
            var left = BuildLeftColumn();
            var output = BuildOutputColumn();

            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            DockPanel.SetDock(left, Dock.Left);
            DockPanel.SetDock(output, Dock.Right);
            surface.Children.Add(header);
            surface.Children.Add(statusBar);
            surface.Children.Add(left);
            surface.Children.Add(output);

            pageHost.Background = Look.Brush(Look.Page);
            surface.Children.Add(pageHost);
            Content = surface;

            // Created before the pages are added and the device handlers are attached, because
            // both use this reference.
            console = new ConsolePage(this);

            AddPage(new WallPage(this));
            AddPage(new RotationFixedPage(this));
            AddPage(new RotationAnyPage(this));
            AddPage(new EdidPage(this));
            AddPage(new SystemPage(this));
            AddPage(console);
            // The saved index is clamped into 0..Count-1. With six pages a saved 9 opens page 5,
            // and a negative value opens page 0.
            ShowPage(Math.Max(0, Math.Min(pages.Count - 1, Settings.GetInt("Page", 0))));

            Device.ConnectionChanged += (on, why) => Ui(() => OnConnectionChanged(on, why));
            Device.LineSent += line => Ui(() => console.Append(LogKind.Sent, line));
            Device.LineReceived += line =>
            {
                // A received line that contains Api.FailedToken anywhere, ignoring case, is logged
                // as an error; every other line is logged as received.
                Ui(() => console.Append(line.IndexOf(Api.FailedToken, StringComparison.OrdinalIgnoreCase) >= 0 ? LogKind.Error : LogKind.Received, line));
            };
            // The count of commands still waiting for replies is shown on the right of the status
            // bar. Zero clears the text.
            Device.PendingChanged += n => Ui(() => busyText.Text = n > 0 ? "Waiting for device (" + n + ")" : "");

            UpdateConnectionUi();

            // closed is set before Device is disposed, so Ui drops any callback raised during or
            // after the dispose.
            Closed += delegate { closed = true; Device.Dispose(); };
        }

        // ------------------------------------------------------------------ layout

        private Control BuildHeader()
        {
            var bar = new Card(null);
            // If the logo resource is missing or fails to load, the header shows only its text.
            try
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("OBTALIX.png");
                if (stream != null) bar.Add(new Image { Source = new Bitmap(stream), Width = 170, Height = 52, Stretch = Stretch.Uniform }, 18, 10);
            }
            catch { }
            bar.Text(AppInfo.Model, 206, 14, Look.H2, Look.Text);
            bar.Text(AppInfo.Tagline, 207, 40, Look.Body, Look.Muted);
            var hint = Look.Label("v" + AppInfo.Version + "  ·  Telnet API V3", Look.Small, Look.Muted);
            hint.HorizontalAlignment = HorizontalAlignment.Right;
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.Margin = new Thickness(0, 0, 22, 0);
            var layout = new Grid();
            layout.Children.Add(bar);
            layout.Children.Add(hint);
            return new Border { Height = 96, Padding = new Thickness(16, 14, 16, 8), Child = layout };
        }

        private Control BuildLeftColumn()
        {
            // The three cards are stacked at fixed offsets: the connection card covers 8 to 180,
            // the navigation card 192 to 510 and the help card starts at 522.
            var board = new Board { Width = 236 };

            var connection = new Card("Device") { Width = 208, Height = 172 };
            connection.Text("IP address", 16, 44, Look.Small, Look.Muted);
            // The box is pre-filled with the last host saved by ToggleConnect, including any
            // ":port" suffix.
            hostBox = connection.Add(Look.Box(Settings.Get("Host", "192.168.1.100"), 176), 16, 62);
            hostBox.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Enter in the box does the same as the Connect button, and the key is marked
                // handled.
                if (e.Key == Key.Enter) { e.Handled = true; ToggleConnect(); }
            };

            findButton = connection.Add(new PillButton("Find", ButtonKind.Soft, 84), 16, 98);
            findButton.Click += delegate { FindDevices(); };

            connectButton = connection.Add(new PillButton("Connect", ButtonKind.Primary, 84), 108, 98);
            connectButton.Click += delegate { ToggleConnect(); };

            connDot = connection.Add(new Ellipse { Width = 9, Height = 9, Fill = Look.Brush(Look.Bad) }, 18, 145);
            connState = connection.Text("Not connected", 34, 141, Look.Body, Look.Muted);
            board.Add(connection, 16, 8);

            var nav = new Card(null) { Width = 208, Height = 318 };
            // These titles must follow the AddPage order in the constructor, because the index of
            // a button is used as the page index.
            string[] titles = { "Video Wall", "Rotation Fixed", "Rotation Any", "EDID", "System", "Console" };
            for (int i = 0; i < titles.Length; i++)
            {
                var b = nav.Add(new NavButton(titles[i]), 16, 16 + i * 48);
                // Each delegate needs its own copy of i. A for loop variable is shared across
                // iterations, so capturing i directly would make every button use the final value,
                // 6, which is past the last page.
                int index = i;
                b.Click += delegate { ShowPage(index); };
                navButtons.Add(b);
            }
            board.Add(nav, 16, 192);

            var help = new Card("Need help?") { Width = 208, Height = 128 };
            help.Add(Link("support@vendor.example", "mailto:support@vendor.example"), 16, 46);
            help.Text("(555) 010-0199", 16, 70, Look.Body, Look.Text);
            help.Add(Link("vendor.example", "https://vendor.example"), 16, 94);
            board.Add(help, 16, 522);

            return board;
        }

        /// <summary>
        /// Builds underlined accent text that opens its target through the shell when released. A
        /// failure to start it is ignored.
        /// </summary>
        private static TextBlock Link(string text, string target)
        {
            var link = Look.Label(text, Look.Body, Look.Accent);
            link.TextDecorations = TextDecorations.Underline;
            link.Cursor = new Cursor(StandardCursorType.Hand);
            link.PointerReleased += delegate
            {
                try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
                catch { }
            };
            return link;
        }

        private Control BuildOutputColumn()
        {
            var column = new Border { Width = 384, Padding = new Thickness(12, 8, 16, 16) };
            column.Child = new OutputPanel(this);
            return column;
        }

        private Control BuildStatusBar()
        {
            // busyText is docked right and added first. statusText is added last, fills the rest
            // of the bar and is trimmed with an ellipsis when too long.
            var bar = new DockPanel { Height = 30, Background = Look.Brush(Color.FromRgb(210, 213, 225)) };
            bar.LastChildFill = true;
            busyText = Look.Label("", Look.Body, Look.Warn);
            busyText.VerticalAlignment = VerticalAlignment.Center;
            busyText.Margin = new Thickness(12, 0, 16, 0);
            DockPanel.SetDock(busyText, Dock.Right);
            statusText = Look.Label("Ready", Look.Body, Look.Text);
            statusText.VerticalAlignment = VerticalAlignment.Center;
            statusText.Margin = new Thickness(16, 0, 0, 0);
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            bar.Children.Add(busyText);
            bar.Children.Add(statusText);
            return bar;
        }

        private void AddPage(Page page)
        {
            // Every page starts hidden; only ShowPage makes one visible.
            page.IsVisible = false;
            pages.Add(page);
            pageHost.Children.Add(page);
        }

        public int PageCount => pages.Count;
        /// <summary>
        /// Returns the first page of type T in list order, or null when there is none.
        /// </summary>
        public T PageOf<T>() where T : Page
        {
            foreach (var p in pages) if (p is T page) return page;
            return null;
        }

        public void ScrollPage(int index, bool toEnd)
        {
            pages[index].Scroll(toEnd);
        }

        /// <summary>
        /// Selects the matching nav button, shows only that page and calls its OnShown. The index
        /// is saved so that the next start opens the same page.
        /// </summary>
        public void ShowPage(int index)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                navButtons[i].Selected = (i == index);
                pages[i].IsVisible = (i == index);
            }
            pages[index].OnShown();
            Settings.Set("Page", index.ToString());
        }

        // ------------------------------------------------------------ connection

        private void ToggleConnect()
        {
            // A connected device is disconnected whatever the box holds. A click while a connect
            // is in progress does nothing.
            if (Device.IsConnected) { Device.Disconnect("Disconnected"); return; }
            if (connecting) return;

            string host = (hostBox.Text ?? "").Trim();
            int port = Api.TelnetPort;
            int c = host.LastIndexOf(':');
            if (c > 0)
            {
                if (!int.TryParse(host.Substring(c + 1), out port) || port < 1 || port > 65535)
                { Status("Port after ':' must be 1-65535", Look.Bad); return; }
                host = host.Substring(0, c);
            }
            if (host.Length == 0) { Status("Enter the device IP address", Look.Bad); return; }

            // The text is saved as typed, port included, so the box shows the same text on the
            // next start.
            Settings.Set("Host", (hostBox.Text ?? "").Trim());
            connecting = true;
            UpdateConnectionUi();
            Status("Connecting to " + host + " ...", Look.Text);

            // Device.Connect runs on a pool thread, with 4000 as its last argument, so the window
            // does not freeze while it runs. Only a failure is reported here; a successful
            // connection is announced by the ConnectionChanged handler.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try { Device.Connect(host, port, 4000); }
                catch (Exception ex) { error = ex.Message; }
                Ui(delegate
                {
                    connecting = false;
                    UpdateConnectionUi();
                    if (error != null) Status("Could not connect: " + error, Look.Bad);
                });
            });
        }

        /// <summary>
        /// Ignored while connected or while a connect is in progress, so the host box is not
        /// overwritten mid-connection.
        /// </summary>
        public void ConnectTo(string address)
        {
            if (Device.IsConnected || connecting) return;
            hostBox.Text = address;
            ToggleConnect();
        }

        private void OnConnectionChanged(bool on, string why)
        {
            // A connect or a disconnect both mean the program no longer knows what the wall shows.
            WallKnown = false;
            UpdateConnectionUi();
            Status(why, on ? Look.Good : Look.Warn);
            console.Append(LogKind.Info, why);
        }

        /// <summary>
        /// There are three states. Connecting shows "..." and disables the controls. Connected
        /// turns the button into a Danger "Disconnect" and locks the host box and Find. Idle shows
        /// "Connect".
        /// </summary>
        private void UpdateConnectionUi()
        {
            bool on = Device.IsConnected;
            connectButton.Text = connecting ? "..." : (on ? "Disconnect" : "Connect");
            connectButton.Kind = on ? ButtonKind.Danger : ButtonKind.Primary;
            connectButton.IsEnabled = !connecting;
            hostBox.IsEnabled = !on && !connecting;
            findButton.IsEnabled = !on && !connecting;
            connState.Text = connecting ? "Connecting..." : (on ? "Connected" : "Not connected");
            connState.Foreground = Look.Brush(on ? Look.Good : Look.Muted);
            connDot.Fill = Look.Brush(connecting ? Look.Warn : (on ? Look.Good : Look.Bad));
        }

        private async void FindDevices()
        {
            // A null result from the dialog leaves the host box and the connection unchanged.
            // Otherwise the device is recorded, subscribers are notified and a connect is started.
            var found = await Dialogs.Find(this);
            if (found == null) return;
            hostBox.Text = found.Ip;
            SetDiscovered(found);
            ToggleConnect();
        }

        // Most commands only read. A few change what the wall shows. Only those
        // clear WallKnown.
        private static bool ChangesWall(string command)
        {
            // The command is compared after Api.Normalize, by ordinal prefix. Any command that
            // begins with one of these prefixes counts as changing the wall.
            string n = Api.Normalize(command);
            foreach (string layout in new string[] { "SET WAL LAY", "SET WAL LOD", "SET ROT LAY", "SET ROT LOD", "SET ROT ANY", "SET SYS" })
                if (n.StartsWith(layout, StringComparison.Ordinal)) return true;
            return false;
        }

        // Called after the source resolution changes. Sends the wall layout again;
        // when there is none to send, asks the user to choose it again.
        public void AfterResolutionChange()
        {
            WallPage wall = PageOf<WallPage>();
            // ResendLayout returning true means a layout was sent, and no warning is needed.
            if (wall != null && wall.ResendLayout()) return;
            Status("Resolution changed. If a display now shows only part of its picture, choose the wall layout again.", Look.Warn);
        }

        // ------------------------------------------------------------- finding devices

        // Carries everything discovery learned about the chosen device.
        public event EventHandler DiscoveredChanged;
        public DiscoveredDevice LastDiscovered { get; private set; }

        public void SetDiscovered(DiscoveredDevice d)
        {
            LastDiscovered = d;
            if (DiscoveredChanged != null) DiscoveredChanged(this, EventArgs.Empty);
        }

        public event EventHandler OutputNamesChanged;

        // An output's user-typed name, or the built-in name as a fallback.
        public string OutputName(int output, string fallback)
        {
            // The key is "OutputName" plus the number, so output 3 uses "OutputName3". An empty or
            // blank saved value falls back.
            string name = Settings.Get("OutputName" + output, "").Trim();
            return name.Length > 0 ? name : fallback;
        }

        public void SetOutputName(int output, string name)
        {
            // null is treated as empty. Saving an empty name makes OutputName return the fallback
            // again.
            name = (name ?? "").Trim();
            if (name.Length > MaxOutputName) name = name.Substring(0, MaxOutputName);
            Settings.Set("OutputName" + output, name);
            if (OutputNamesChanged != null) OutputNamesChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns false without queueing when not connected. true only means the command was
        /// queued. The reply is handled on the UI thread: the status is set first, then WallKnown,
        /// then the caller's callback.
        /// </summary>
        public bool Send(string command, Action<CommandResult>? after = null)
        {
            if (!Device.IsConnected)
            {
                Status("Not connected. Enter the device IP and press Connect first.", Look.Bad);
                FlashConnection();
                return false;
            }
            Status("Sending: " + command, Look.Text);
            Device.Enqueue(command, delegate (CommandResult result, string reply)
            {
                Ui(delegate
                {
                    switch (result)
                    {
                        case CommandResult.Success:
                            Status(command + "  ->  OK", Look.Good);
                            break;
                        case CommandResult.Failed:
                            Status(command + "  ->  rejected by the device (" + reply + ")", Look.Bad);
                            break;
                        case CommandResult.Timeout:
                            // Api.TimeoutFor is divided by 1000 to show whole seconds, so 5000 is
                            // shown as "5 s".
                            Status(command + "  ->  no answer within " + (Api.TimeoutFor(command) / 1000) + " s", Look.Bad);
                            console.Append(LogKind.Error, "Timeout: " + command);
                            break;
                        default:
                            Status(command + "  ->  not sent (not connected)", Look.Bad);
                            break;
                    }
                    // WallKnown is cleared only when a wall-changing command succeeds; rejected or
                    // timed-out commands leave it as it was.
                    if (result == CommandResult.Success && ChangesWall(command)) WallKnown = false;
                    if (after != null) after(result);
                });
            });
            return true;
        }

        // Send a list in order, stopping at the first failure.
        public bool SendAll(IList<string> commands, Action<bool>? after = null)
        {
            if (commands.Count == 0) return true;
            int left = commands.Count;
            bool ok = true;
            foreach (string command in commands)
            {
                bool queued = Send(command, delegate (CommandResult result)
                {
                    // Callbacks run on the UI thread through Ui, so ok and left are changed from
                    // one thread only.
                    if (result != CommandResult.Success) ok = false;
                    if (--left == 0)
                    {
                        Status(ok ? commands.Count + " commands sent OK" : "Some commands failed. See the Console page.", ok ? Look.Good : Look.Bad);
                        if (after != null) after(ok);
                    }
                });
                if (!queued) return false;
            }
            return true;
        }

        public void Status(string text, Color color)
        {
            statusText.Text = text;
            statusText.Foreground = Look.Brush(color);
        }

        public string StatusText { get { return statusText.Text; } }

        private void FlashConnection()
        {
            // Tints the host box light red to point at the missing connection.
            hostBox.Background = Look.Brush(Color.FromRgb(255, 226, 226));
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            // The timer stops after its first tick, so the highlight clears once after 900 ms. It
            // clears back to the theme's colour, so a second flash cannot keep the red.
            t.Tick += delegate { hostBox.ClearValue(TextBox.BackgroundProperty); t.Stop(); };
            t.Start();
        }

        // Parse a size such as "1920 x 1080" and remember it.
        // notify is false while the form is still being built, when nothing exists
        // for a change to be pushed to.
        public void SetSourceSize(string text, bool notify)
        {
            string[] parts = (text ?? "").ToLowerInvariant().Split('x');
            int w, h;
            if (parts.Length != 2 ||
                !int.TryParse(parts[0].Trim(), out w) ||
                !int.TryParse(parts[1].Trim(), out h) ||
                w < 16 || h < 16) { w = 1920; h = 1080; }
            if (w == SourceWidth && h == SourceHeight) return;
            SourceWidth = w;
            SourceHeight = h;
            Settings.Set("SourceSize", w + " x " + h);
            if (notify && SourceSizeChanged != null) SourceSizeChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// On the UI thread the action runs at once; from any other thread it is posted. closed is
        /// checked again when the posted action runs, because the window may close in between.
        /// </summary>
        public void Ui(Action a)
        {
            if (closed) return;
            if (Dispatcher.UIThread.CheckAccess()) a(); else Dispatcher.UIThread.Post(delegate { if (!closed) a(); });
        }
    }
}

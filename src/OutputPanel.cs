/*
 * Builds a scrolling card that sends per-output video settings to the device and remembers, per
 * output, the last value each command succeeded with. Two global dropdowns pick the video and
 * audio source. Ten chips pick output 1 to 9 or all of them, and SelectOutput loads that output's
 * remembered State into the dropdowns and sliders. Each user change goes out through app.Send with
 * the output captured at that moment. An Ok reply is written to the matching State and to
 * settings; otherwise the control is put back to the remembered value. The constructor builds
 * every control before calling SelectOutput(1).
 */
namespace Vwp19Control;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

// Everything about one output lives here: video and audio sources, size, colours and picture. They act on the
// output chosen by the chips, and every value shown is the last one this application sent, because the
// configuration cannot be read back.
public sealed class OutputPanel : Card
{
    readonly MainForm app;
    readonly Board body;

    // Combos and sliders are created once and then re-set.
    readonly Combo video;
    readonly Combo audio;
    readonly Combo res;
    readonly Combo clr;
    readonly Combo rng;
    readonly Combo flp;
    readonly Combo bwe;
    readonly Combo gam;
    readonly Combo ton;
    /// <summary>
    /// One slider and one value label per picture attribute, indexed the same as PictureAttrs and
    /// PictureNames.
    /// </summary>
    readonly FlatSlider[] sliders = new FlatSlider[4];
    readonly TextBlock[] sliderValues = new TextBlock[4];

    /// <summary>
    /// Command names for each attribute; the order must match PictureNames and the Picture array of
    /// State.
    /// </summary>
    static readonly string[] PictureAttrs = { "BRI", "SAT", "CON", "HUE" };
    static readonly string[] PictureNames = { "Brightness", "Saturation", "Contrast", "Hue" };

    /// <summary>
    /// The output the controls act on: 1 to 9 for one output, 0 for all of them.
    /// </summary>
    int output = 1;
    /// <summary>
    /// Assigned in the constructor before SelectOutput reads it, hence the null! placeholder.
    /// </summary>
    PillButton rename = null!;

    // The settings store keeps one value, so the page remembers each output separately and shows that.
    sealed class State
    {
        /// <summary>
        /// -1 means this application has not set the value; otherwise it is a zero-based index into
        /// the matching Api list.
        /// </summary>
        public int Res = -1, Clr = -1, Rng = -1, Flp = -1, Bwe = -1, Gam = -1, Ton = -1;
        /// <summary>
        /// Brightness, saturation, contrast and hue, each 0 to 255 or -1.
        /// </summary>
        public int[] Picture = { -1, -1, -1, -1 };

        /// <summary>
        /// Eleven comma-separated numbers in the order Parse reads them, e.g.
        /// "2,-1,-1,0,-1,-1,-1,128,-1,-1,-1".
        /// </summary>
        public string Text() => $"{Res},{Clr},{Rng},{Flp},{Bwe},{Gam},{Ton},{Picture[0]},{Picture[1]},{Picture[2]},{Picture[3]}";

        /// <summary>
        /// An index outside 0..count-1 becomes -1, so a setting that no longer fits its list shows
        /// as unset instead of failing.
        /// </summary>
        static int Fit(int v, int count) => v < 0 || v >= count ? -1 : v;

        public static State Parse(string? text)
        {
            State s = new State();
            string[] f = (text ?? "").Split(',');
            int[] v = new int[11];
            // Missing, empty or malformed text gives a State with everything unset; a single bad
            // field discards the whole line.
            if (f.Length != 11)
            {
                return s;
            }

            for (int i = 0; i < v.Length; i++)
            {
                if (!int.TryParse(f[i], out v[i])) { return s; }
            }

            s.Res = Fit(v[0], Api.Resolutions.Length);
            s.Clr = Fit(v[1], Api.ColorSpaces.Length);
            s.Rng = Fit(v[2], Api.Ranges.Length);
            s.Flp = Fit(v[3], Api.Flips.Length);
            s.Bwe = Fit(v[4], Api.Levels.Length);
            s.Gam = Fit(v[5], Api.Levels.Length);
            s.Ton = Fit(v[6], Api.Tones.Length);
            for (int i = 0; i < 4; i++)
            {
                // Picture values must lie in 0..255, so 300 becomes -1.
                s.Picture[i] = Fit(v[7 + i], 256);
            }

            return s;
        }
    }

    /// <summary>
    /// Index 0 holds the All state and 1 to 9 the single outputs, each saved under OutState plus
    /// its index.
    /// </summary>
    readonly State[] states = new State[10];
    readonly Chip[] outputChips = new Chip[10];

    public OutputPanel(MainForm app)
        : base(null)
    {
        this.app = app;

        for (int o = 0; o < states.Length; o++)
        {
            states[o] = State.Parse(app.Settings.Get("OutState" + o, ""));
        }

        body = new Board
        {
            Width = 340,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        ScrollViewer scroll = new ScrollViewer
        {
            Content = body,
            Margin = new Thickness(4, 8, 2, 8),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        Child = scroll;

        // Everything is built in one pass and its height is known up front, so no measuring is needed.
        double y = 16;

        Heading("Input", ref y);
        video = Row("Video source", Api.VideoSources, ref y);
        audio = Row("Audio source", Api.AudioSources, ref y);

        // Settings hold the one-based source number; the default 0 becomes -1, the unset index.
        video.Set(app.Settings.GetInt("VideoSource", 0) - 1);
        audio.Set(app.Settings.GetInt("AudioSource", 0) - 1);

        video.UserChanged += () => SendGlobal(video, "VideoSource",
            Api.SetVideoSource(video.SelectedIndex + 1));
        audio.UserChanged += () => SendGlobal(audio, "AudioSource",
            Api.SetAudioSource(audio.SelectedIndex + 1));

        y += 8;
        Heading("Output", ref y);

        // Placed at y - 36, level with the Output heading, because Heading has already moved y
        // down by 32.
        rename = body.Add(new PillButton("Rename", ButtonKind.Soft, 82), 236, y - 36);
        rename.Click += (_, _) => Rename();

        // Chips 1 to 9 map to outputs 1 to 9 and the tenth to 0, All. i lays them out in two rows
        // of five, e.g. n = 7 gives i = 6, column 1, row 1.
        for (int n = 1; n <= 10; n++)
        {
            int o = n == 10 ? 0 : n;
            int i = n - 1;
            Chip chip = body.Add(new Chip(o == 0 ? "All" : "Out " + o, 56),
                16 + i % 5 * 62, y + i / 5 * 34);
            chip.Click += (_, _) => SelectOutput(o);
            outputChips[o] = chip;
        }
        y += 78;

        // The summary line follows every name change made anywhere in the program.
        ShowOutputNames();
        app.OutputNamesChanged += (_, _) => ShowOutputNames();

        res = Row("Resolution", Api.Resolutions, ref y);
        clr = Row("Colour space", Api.ColorSpaceNames, ref y);
        rng = Row("Colour range", Api.RangeNames, ref y);
        flp = Row("Flip", Api.FlipNames, ref y);

        // Resolution is sent one-based while the other lists pass their index as is;
        // app.AfterResolutionChange runs after an Ok reply.
        Hook(res, s => s.Res, (s, v) => s.Res = v, (o, v) => Api.SetResolution(o, v + 1), app.AfterResolutionChange);
        Hook(clr, s => s.Clr, (s, v) => s.Clr = v, Api.SetColorSpace);
        Hook(rng, s => s.Rng, (s, v) => s.Rng = v, Api.SetRange);
        Hook(flp, s => s.Flp, (s, v) => s.Flp = v, Api.SetFlip);

        body.Text("Flip makes the displays resync (black for a few seconds).",
            16, y - 5, Look.Small, Look.Muted);
        y += 14;

        y += 8;
        Heading("Picture", ref y);

        for (int i = 0; i < 4; i++)
        {
            int k = i;
            body.Text(PictureNames[i], 16, y + 4, Look.Body, Look.Muted);
            sliders[i] = body.Add(new FlatSlider(176), 106, y);
            sliderValues[i] = body.Text("—", 290, y + 4, Look.Bold);

            // The number tracks the thumb while it is dragged and the command is sent on release.
            sliders[i].ValueChanged += (_, _) => sliderValues[k].Text = sliders[k].Value.ToString();
            sliders[i].Committed += (_, _) => SendPicture(k);

            sliderValues[i].Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            // Resetting sends at once, but if 128 is already the remembered value SendPicture
            // sends nothing.
            sliderValues[i].DoubleTapped += (_, _) => { sliders[k].Value = 128; SendPicture(k); };
            y += 34;
        }
        body.Text("Double-click a value to reset it to 128.", 16, y, Look.Small, Look.Muted);
        y += 26;

        Heading("Processing", ref y);
        bwe = Row("B/W extension", Api.LevelNames, ref y);
        gam = Row("Gamma", Api.LevelNames, ref y);
        ton = Row("Colour tone", Api.ToneNames, ref y);

        Hook(bwe, s => s.Bwe, (s, v) => s.Bwe = v, Api.SetBlackWhiteExt);
        Hook(gam, s => s.Gam, (s, v) => s.Gam = v, Api.SetGamma);
        Hook(ton, s => s.Ton, (s, v) => s.Ton = v, Api.SetTone);

        TextBlock note = body.Text("The device can't report its settings. A blank dropdown or a dash means this app has not set " +
                  "that value yet; otherwise you see the last value this app sent.",
            16, y + 4, Look.Small, Look.Muted);
        note.Width = 300;
        note.TextWrapping = TextWrapping.Wrap;

        // The extra height below y leaves room for the wrapped note.
        body.Height = y + 72;

        // Runs last because it sets every combo and slider created above.
        SelectOutput(1);
    }

    string ChipText(int o)
    {
        string name = app.OutputName(o, "Out " + o);
        // Names over seven characters keep six plus an ellipsis, e.g. "Projector" shows as
        // "Projec…".
        return name.Length > 7 ? name.Substring(0, 6) + "…" : name;
    }

    void ShowOutputNames()
    {
        // Only numbered outputs get names; the All chip keeps its label, and the tooltip carries
        // the full name.
        for (int o = 1; o <= Api.Outputs; o++)
        {
            string name = app.OutputName(o, "");
            outputChips[o].Text = ChipText(o);
            ToolTip.SetTip(outputChips[o], name.Length > 0 ? "Output " + o + ": " + name : "Output " + o);
        }
    }

    async void Rename()
    {
        int o = output;
        // All has no name of its own, and SelectOutput disables the button for it.
        if (o == 0)
        {
            return;
        }

        string? name = await Dialogs.Input(this, "Rename output " + o, "Name for output " + o + " (leave empty for \"Out " + o + "\"):", app.OutputName(o, ""), MainForm.MaxOutputName);
        // null means the dialog was cancelled, so nothing changes.
        if (name != null) { app.SetOutputName(o, name); }
    }

    void Heading(string text, ref double y)
    {
        body.Text(text, 14, y, Look.H2);
        y += 32;
    }

    Combo Row(string label, string[] items, ref double y)
    {
        body.Text(label, 16, y + 6, Look.Body, Look.Muted);
        Combo c = body.Add(Look.Combo(items, 190), 128, y);
        y += 36;
        return c;
    }

    // Applied at once and remembered, because the device keeps its configuration across restarts.
    void SendGlobal(Combo combo, string key, string command)
    {
        // Captured before sending so that a failure can restore the dropdown; settings store the
        // one-based value.
        int previous = app.Settings.GetInt(key, 0) - 1;
        int now = combo.SelectedIndex;
        // When Send returns false the dropdown is restored right away rather than in the callback.
        if (!app.Send(command, r =>
        {
            if (r == CommandResult.Ok) { app.Settings.Set(key, (now + 1).ToString()); }
            else { combo.Set(previous); }
        }))
        {
            combo.Set(previous);
        }
    }

    void Hook(Combo combo, Func<State, int> get, Action<State, int> set,
        Func<int, int, string> command, Action? done = null)
    {
        combo.UserChanged += () =>
        {
            // Captured now because another chip may be picked before the reply arrives; the result
            // is still stored for the output the command went to.
            int o = output;
            int v = combo.SelectedIndex;
            // With no selection there is nothing to send.
            if (v < 0)
            {
                return;
            }
            if (!app.Send(command(o, v), r =>
            {
                if (r == CommandResult.Ok)
                {
                    Apply(o, s => set(s, v));
                    done?.Invoke();
                }
                else if (o == output)
                {
                    // A failure only resets the dropdown while its output is still shown;
                    // otherwise it would display another output's value.
                    combo.Set(get(states[o]));
                }
            }))
            {
                combo.Set(get(states[o]));
            }
        };
    }

    void SendPicture(int k)
    {
        int o = output;
        int v = sliders[k].Value;
        // Unchanged values are not sent again, e.g. when the thumb is released where it started.
        if (states[o].Picture[k] == v)
        {
            return;
        }
        if (!app.Send(Api.SetPicture(PictureAttrs[k], o, v), r =>
        {
            if (r == CommandResult.Ok)
            {
                Apply(o, s => s.Picture[k] = v);
            }
            // After an Ok or a failure, the slider is redrawn from the remembered value, which
            // reverts a rejected change, but only while the same output is shown.
            if (o == output)
            {
                ShowPicture(k);
            }
        }))
        {
            ShowPicture(k);
        }
    }

    // Only what was actually changed is remembered, for the chosen output or for all of them.
    void Apply(int o, Action<State> change)
    {
        // With o = 0 all ten states change, All included, so each output then shows the value sent
        // to all.
        for (int i = 0; i < states.Length; i++)
        {
            if (o == 0 || i == o)
            {
                change(states[i]);
                app.Settings.Set("OutState" + i, states[i].Text());
            }
        }
    }

    void ShowPicture(int k)
    {
        int v = states[output].Picture[k];
        // An unset value puts the thumb at 128 and shows a dash.
        sliders[k].Value = v < 0 ? 128 : v;
        sliderValues[k].Text = v < 0 ? "—" : v.ToString();
    }

    void SelectOutput(int o)
    {
        output = o;
        rename.IsEnabled = o != 0;
        for (int i = 0; i < outputChips.Length; i++)
        {
            outputChips[i].Selected = i == o;
        }
        State s = states[o];
        res.Set(s.Res);
        clr.Set(s.Clr);
        rng.Set(s.Rng);
        flp.Set(s.Flp);
        bwe.Set(s.Bwe);
        gam.Set(s.Gam);
        ton.Set(s.Ton);
        for (int k = 0; k < 4; k++)
        {
            ShowPicture(k);
        }
    }

}

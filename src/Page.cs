namespace Vwp19Control;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

// Every page is the same: a title, the cards, and a scroll bar added only when the content is taller than the space.
public abstract class Page : UserControl
{
    protected const int CardWidth = 700;
    protected readonly MainForm App;
    protected readonly Board Body;
    /// <summary>
    /// The first card sits at 64, or at 76 when a subtitle takes the space below the title.
    /// </summary>
    protected double NextY = 64;

    protected Page(MainForm app, string title, string? subtitle = null)
    {
        App = app;
        Background = Look.Brush(Look.Page);

        Body = new Board
        {
            Width = 740 + 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };

        ScrollViewer scroll = new ScrollViewer
        {
            Content = Body,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        Content = scroll;

        Body.Text(title, 24, 14, Look.H1);
        if (subtitle != null)
        {
            Body.Text(subtitle, 25, 46, Look.Body, Look.Muted);
            NextY = 76;
        }
    }

    protected T AddCard<T>(T card, double height) where T : Card
    {
        card.Width = CardWidth;
        card.Height = height;
        Body.Add(card, 24, NextY);
        NextY += height + 16;
        // The board's height follows the last card plus 8, so the scroll range always covers every
        // card added.
        Body.Height = NextY + 8;
        return card;
    }

    // Called by the shell whenever this page becomes visible.
    public virtual void OnShown()
    {
    }

    public void Scroll(bool toEnd)
    {
        // Content is always the ScrollViewer set in the constructor.
        ScrollViewer scroll = (ScrollViewer)Content!;
        if (toEnd)
        {
            scroll.ScrollToEnd();
        }
        else
        {
            scroll.ScrollToHome();
        }
    }

    // Four per row at this width, so the rows never overlap each other.
    static int RoutingPerRow(int outputs)
    {
        return 4;
    }

    // The card grows to hold the rows its outputs need, so the buttons under them always fit inside it.
    protected static int RoutingCardHeight(int outputs)
    {
        // Rounds up. For example, 9 outputs at four per row need 3 rows, giving 126 + 150 = 276.
        int rows = (outputs + RoutingPerRow(outputs) - 1) / RoutingPerRow(outputs);
        return 126 + rows * 50;
    }

    // A routing card: one dropdown per output, under its own name, with a button to set them all in order and
    // one to write them to the device.
    protected Card RoutingCard(string title, string hint, int outputs, int cells, string settingsKey,
        Func<int[], string> build)
    {
        Card card = new Card(title);
        card.Text(hint, 18, 42, Look.Body, Look.Muted);

        Combo[] combos = new Combo[outputs];
        TextBlock[] names = new TextBlock[outputs];
        // An empty setting splits into one blank entry, which fails the checks below, so the
        // defaults are used.
        string[] remembered = App.Settings.Get(settingsKey, "").Split(',');
        int perRow = RoutingPerRow(outputs);
        int cellWidth = 168;
        for (int o = 0; o < outputs; o++)
        {
            int x = 18 + o % perRow * cellWidth;
            int y = 68 + o / perRow * 50;
            names[o] = card.Text("Output " + (o + 1), x + 2, y, Look.Small, Look.Muted);
            combos[o] = card.Add(Look.Combo(Look.Numbered("HDMI Output Port ", cells), cellWidth - 12), x, y + 17);
            // The remembered routing is used only if it has exactly one 1-based entry per output,
            // each within 1..cells. Otherwise output o gets port o % cells, wrapping when there
            // are more outputs than ports.
            combos[o].Set(remembered.Length == outputs && int.TryParse(remembered[o], out int v) && v >= 1 && v <= cells ? v - 1 : o % cells);
        }

        // Each label follows its output's name, also when it is renamed elsewhere.
        Action showNames = () =>
        {
            for (int o = 0; o < outputs; o++)
            {
                string n = App.OutputName(o + 1, "");
                names[o].Text = n.Length > 0 ? (o + 1) + ". " + n : "Output " + (o + 1);
            }
        };
        showNames();
        App.OutputNamesChanged += (_, _) => showNames();

        // The two action buttons sit below the last row of combos, which start at 68 and drop by 50 a row.
        int buttonRow = RoutingCardHeight(outputs) - 48;
        PillButton inOrder = card.Add(new PillButton("In order", ButtonKind.Soft, 110), 18, buttonRow);
        PillButton apply = card.Add(new PillButton("Apply routing", ButtonKind.Primary, 140), 138, buttonRow);

        inOrder.Click += (_, _) =>
        {
            for (int o = 0; o < outputs; o++)
            {
                combos[o].Set(o % cells);
            }
        };
        apply.Click += (_, _) =>
        {
            int[] chosen = new int[outputs];
            string[] texts = new string[outputs];
            for (int o = 0; o < outputs; o++)
            {
                // An empty selection sends port 1.
                chosen[o] = Math.Max(0, combos[o].SelectedIndex) + 1;
                texts[o] = chosen[o].ToString();
            }
            App.Send(build(chosen), r =>
            {
                if (r == CommandResult.Ok)
                {
                    // Only stored after an Ok reply, as 1-based ports in output order, which the
                    // constructor reads back.
                    App.Settings.Set(settingsKey, string.Join(",", texts));
                }
            });
        };

        return card;
    }

}

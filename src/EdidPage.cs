/*
 * Builds one row per entry of Api.EdidPorts, each with a combo of EDID types preselected from
 * settings. A user change sends SetEdid for that port. The choice is stored only when the device
 * answers Ok. On any other result, or if Send refuses the command, the combo returns to the stored
 * value (-1 when none is stored).
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>Per-input EDID choice.</summary>
public sealed class EdidPage : Page
{
    public EdidPage(MainForm app) : base(app, "EDID", "Choose the resolution each digital input reports to the source.")
    {
        var card = AddCard(new Card("Input EDID"), 214);
        for (int i = 0; i < Api.EdidPorts.Length; i++)
        {
            // The port number is one-based. Each iteration copies port and row so every handler
            // keeps its own values.
            int port = i + 1, row = i;
            string key = "Edid" + port;
            card.Text(Api.EdidPorts[i], 20, 60 + row * 42, Look.Bold, Look.Text);
            var combo = card.Add(Look.Combo(Api.EdidTypeNames, 200), 120, 54 + row * 42);
            combo.Set(app.Settings.GetInt(key, -1));
            combo.UserChanged += () =>
            {
                int t = combo.SelectedIndex;
                // With no selection nothing is sent.
                if (t < 0)
                    return;
                if (!app.Send(Api.SetEdid(port, t), r =>
                {
                    if (r == CommandResult.Ok)
                        app.Settings.Set(key, t.ToString());
                    else
                        combo.Set(app.Settings.GetInt(key, -1));
                }))
                    combo.Set(app.Settings.GetInt(key, -1));
            };
        }
        card.Text("VGA, YPbPr and CVBS are analogue inputs and have no EDID.", 20, 166, Look.Small, Look.Muted);
        card.Text("Rewriting an EDID takes about 3 seconds, and the source may briefly lose signal.", 20, 186, Look.Small, Look.Muted);
    }
}

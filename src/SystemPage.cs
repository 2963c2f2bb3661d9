/*
 * Shows an information card that OnShown rebuilds from the connection and the last discovered
 * unit. Below it are a DHCP/static network editor and reboot and factory-reset buttons behind
 * confirmations. Network fields are filled from the unit only when DiscoveredChanged fires, so
 * manual edits are kept. Writing the network settings validates the address and stores a static
 * address. When connected, it asks for confirmation, sends the command, and on Ok offers a reboot.
 * That reboot receives the new address so the status text says where to reconnect.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vwp19Control;

/// <summary>System: network configuration, reboot, factory reset, and the read-only facts.</summary>
public sealed class SystemPage : Page
{
    readonly TextBlock info;
    /// <summary>
    /// Both buttons share GroupName "net", so checking one unchecks the other. Dhcp reads only the
    /// dhcp button.
    /// </summary>
    readonly RadioButton dhcp, stat;
    readonly TextBox ip;
    readonly TextBlock derived;

    bool Dhcp => dhcp.IsChecked == true;

    public SystemPage(MainForm app) : base(app, "System")
    {
        var infoCard = AddCard(new Card("Information"), 196);
        info = infoCard.Text("", 18, 48, Look.Body, Look.Text);
        info.Width = 660;
        info.LineHeight = 20;
        info.TextWrapping = TextWrapping.Wrap;

        var net = AddCard(new Card("Network"), 226);
        dhcp = net.Add(Radio("DHCP", false), 20, 46);
        stat = net.Add(Radio("Static IP", true), 110, 46);
        net.Text("IP address", 20, 84, Look.Small, Look.Muted);
        // Starts from the last static address saved in settings.
        ip = net.Add(Look.Box(app.Settings.Get("StaticIp", ""), 180), 20, 101);
        // The mask the device derives, which is not selectable, and the gateway: both follow from the address.
        derived = net.Text("", 216, 107, Look.Body, Look.Muted);
        ip.TextChanged += (_, _) => UpdateDerived();
        // This event fires on both check and uncheck, so switching either way updates the field
        // and the hint.
        dhcp.IsCheckedChanged += (_, _) =>
        {
            ip.IsEnabled = !Dhcp;
            UpdateDerived();
        };
        var write = net.Add(new PillButton("Write network settings", ButtonKind.Primary, 200), 20, 142);
        write.Click += (_, _) => WriteNetwork();
        net.Text("New settings take effect after the device reboots, including this connection. Reconnect at the new address.",
            20, 188, Look.Small, Look.Muted);
        // Initial call so the hint matches the starting static choice before any edit.
        UpdateDerived();

        var maint = AddCard(new Card("Maintenance"), 118);
        var reboot = maint.Add(new PillButton("Reboot", ButtonKind.Soft, 130), 20, 54);
        var reset = maint.Add(new PillButton("Factory reset", ButtonKind.Danger, 150), 160, 54);
        reboot.Click += (_, _) => Reboot(null);
        reset.Click += async (_, _) =>
        {
            if (await Dialogs.Confirm(this, "Restore the device to factory defaults?\n\nAll settings and presets on the unit are erased.",
                "Factory reset", "Cancel", true))
                App.Send(Api.FactoryReset, null);
        };

        // After a Find, the fields are refilled from the unit and the information text is rebuilt.
        app.DiscoveredChanged += (_, _) =>
        {
            FillFromUnit();
            OnShown();
        };
    }

    /// <summary>Take the unit's own network values as the starting point, once after a Find. Done again
    /// only then, so that editing the address is not overwritten by a later refresh while connected.</summary>
    void FillFromUnit()
    {
        var d = App.LastDiscovered;
        if (d == null)
            return;
        dhcp.IsChecked = d.Dhcp;
        stat.IsChecked = !d.Dhcp;
        ip.Text = d.Ip;
        UpdateDerived();
    }

    static RadioButton Radio(string text, bool on) => new()
    {
        Content = text,
        GroupName = "net",
        IsChecked = on,
        FontSize = 12,
        MinHeight = 24,
        Height = 24,
        Padding = new Thickness(6, 0, 0, 0),
        Foreground = Look.Brush(Look.Text),
    };

    void UpdateDerived()
    {
        if (Dhcp)
        {
            derived.Text = "The address comes from your DHCP server.";
            derived.Foreground = Look.Brush(Look.Muted);
            return;
        }
        // Three cases follow. A valid address shows the fixed mask and the gateway from
        // Api.GatewayFor. Empty text shows a muted prompt. Anything else is shown in the Bad
        // colour.
        bool valid = Api.IsValidIPv4(ip.Text);
        bool empty = (ip.Text ?? "").Trim().Length == 0;
        derived.Text = valid ? "Mask 255.255.255.0   Gateway " + Api.GatewayFor(ip.Text)
            : empty ? "Type the address the unit should use, or use Find to read its own." : "Enter a valid IPv4 address";
        derived.Foreground = Look.Brush(valid || empty ? Look.Muted : Look.Bad);
    }

    async void WriteNetwork()
    {
        string a = (ip.Text ?? "").Trim();
        bool useDhcp = Dhcp;
        string cmd;
        if (useDhcp)
            cmd = Api.NetworkDhcp();
        else
        {
            if (!Api.IsValidIPv4(a))
            {
                App.Status("Enter a valid IPv4 address", Look.Bad);
                return;
            }
            cmd = Api.NetworkStatic(a);
            // Saved before the device replies, so the typed address is remembered even if the
            // write fails.
            App.Settings.Set("StaticIp", a);
        }
        string newAddress = useDhcp ? "the address your DHCP server assigns" : a;
        // When not connected, both confirmations and the reboot offer are skipped and the command
        // goes straight to App.Send.
        if (!App.Device.IsConnected)
        {
            App.Send(cmd, null);
            return;
        }
        string summary = useDhcp ? "DHCP: the unit takes its address from your DHCP server."
            : "Static IP " + a + "\nMask 255.255.255.0, gateway " + Api.GatewayFor(a);
        if (!await Dialogs.Confirm(this, "Write these network settings to the unit?\n\n" + summary
                + "\n\nThey take effect when the unit next reboots. "
                + "From then on it answers at the new address only; it answers at " + App.Device.Host + " now.",
                "Write", "Cancel", true))
            return;
        // The reboot offer appears only after an Ok reply.
        App.Send(cmd, async r =>
        {
            if (r != CommandResult.Ok)
                return;
            if (await Dialogs.Confirm(this, "Network settings written. They apply after a reboot.\n\nReboot the device now? Afterwards, reconnect using "
                    + newAddress + ".", "Reboot now", "Not now", false))
                Reboot(newAddress);
        });
    }

    async void Reboot(string? note)
    {
        // A null note means the plain Reboot button, which asks first. When called after a network
        // write, the user has already chosen "Reboot now".
        if (note == null && !await Dialogs.Confirm(this, "Reboot the device now?", "Reboot", "Cancel", false))
            return;
        App.Send(Api.Reboot, r =>
        {
            if (r == CommandResult.Ok)
                App.Status("Rebooting." + (note != null ? " Reconnect using " + note + "." : " Reconnect when the unit is back up."), Look.Warn);
        });
    }

    public override void OnShown()
    {
        var lines = new List<string>();
        lines.Add("Software version:  " + AppInfo.Version);
        lines.Add("Control protocol:  ASCII over telnet, port " + Api.TelnetPort + " (API V3)");
        // Host and port are shown only while connected.
        lines.Add("Connection:  " + (App.Device.IsConnected ? App.Device.Host + ":" + App.Device.Port : "not connected"));
        var d = App.LastDiscovered;
        if (d != null)
        {
            lines.Add("");
            lines.Add("Unit:  " + AppInfo.Model);
            // This detail line appears only after a Find has supplied unit data.
            lines.Add("MAC:  " + d.Mac + "     IP: " + d.Ip + " (" + (d.Dhcp ? "DHCP" : "static") + ")     Mask: " + d.Mask + "     Gateway: " + d.Gateway);
        }
        else
            lines.Add("Use Find (top left) to read the unit's MAC address and network details.");
        info.Text = string.Join("\n", lines);
    }
}

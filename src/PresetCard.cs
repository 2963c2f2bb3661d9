/*
 * Gives a page a dropdown of preset slots, with buttons to rename, save and recall the selected
 * one. Names live only in settings under key plus slot number, while save and load build the
 * device commands for a one-based slot. After an Ok reply, Saved or Recalled reports the slot to
 * the owner.
 */
namespace Vwp19Control;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

// Saving and recalling the eight stored setups.
public sealed class PresetCard : Card
{
    readonly MainForm app;
    readonly string key;
    readonly Func<int, string> save;
    readonly Func<int, string> load;
    readonly Combo list;
    /// <summary>
    /// Extra text shown while a recall is under way, or null for none.
    /// </summary>
    readonly string? loadHint;

    public Action<int>? Saved;
    public Action<int>? Recalled;

    public PresetCard(MainForm app, string title, string key,
        Func<int, string> save, Func<int, string> load, string? loadHint = null)
        : base(title)
    {
        this.app = app;
        this.key = key;
        this.save = save;
        this.load = load;
        this.loadHint = loadHint;

        list = Add(Look.Combo(null, 220), 18, 52);

        PillButton rename = Add(new PillButton("Rename", ButtonKind.Soft, 90), 250, 50);
        PillButton saveButton = Add(new PillButton("Save", ButtonKind.Soft, 90), 350, 50);
        PillButton loadButton = Add(new PillButton("Recall", ButtonKind.Primary, 90), 450, 50);

        rename.Click += (_, _) => Rename();
        saveButton.Click += (_, _) => Save();
        loadButton.Click += (_, _) => Load();

        RefreshNames();
    }

    // Called whenever any page changes a preset, so every list stays current.
    public void RefreshNames()
    {
        // Keeps the current selection across the refill, falling back to the first slot.
        int selected = Math.Max(0, list.SelectedIndex);
        string[] names = new string[Api.PresetCount];
        for (int n = 1; n <= Api.PresetCount; n++)
        {
            // Entries read like "3   Preset 3" until renamed.
            names[n - 1] = n + "   " + PresetName(n);
        }
        list.Fill(names, selected);
    }

    public string PresetName(int n)
    {
        return app.Settings.Get(key + n, "Preset " + n);
    }

    /// <summary>
    /// One-based slot of the selection; with nothing selected it is 1.
    /// </summary>
    int Slot => Math.Max(0, list.SelectedIndex) + 1;

    async void Rename()
    {
        int n = Slot;
        string? name = await Dialogs.Input(this, "Rename preset " + n, "Preset name:", PresetName(n), 40);
        if (name == null)
        {
            return;
        }
        // Blank or whitespace-only names go back to "Preset n"; other names are stored trimmed.
        app.Settings.Set(key + n, name.Trim().Length == 0 ? "Preset " + n : name.Trim());
        RefreshNames();
    }

    async void Save()
    {
        int n = Slot;
        // Saving overwrites the slot, so it asks first; recalling does not.
        if (!await Dialogs.Confirm(this, "Save the current setup into preset " + n + " (" + PresetName(n) + ")?\n" +
                "Whatever was stored there is replaced.", "Save", "Cancel", false))
        {
            return;
        }
        app.Send(save(n), r =>
        {
            if (r != CommandResult.Ok)
            {
                return;
            }
            app.Status("Saved preset " + n + " (" + PresetName(n) + ")", Look.Good);
            Saved?.Invoke(n);
        });
    }

    void Load()
    {
        int n = Slot;
        if (app.Send(load(n), r =>
        {
            if (r != CommandResult.Ok)
            {
                return;
            }
            app.Status("Recalled preset " + n + " (" + PresetName(n) + ")", Look.Good);
            Recalled?.Invoke(n);
        }) && loadHint != null)
        {
            app.Status("Recalling preset " + n + ". " + loadHint, Look.Text);
        }
    }
}

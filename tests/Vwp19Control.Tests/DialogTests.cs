/*
 * Drives the program's custom layout dialog on Avalonia's headless platform with real Skia
 * rendering, so a test can both press keys and read pixels from a rendered frame. The test types
 * sizes into the dialog's boxes, checks that Apply keeps the focus while it is switched off and
 * back on, looks for Apply's dotted focus ring in the frame, and closes the dialog with Enter to
 * read the chosen layout from the returned task.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(Vwp19Control.Tests.HeadlessApp))]

namespace Vwp19Control.Tests;

/// <summary>The program's own App on Avalonia's headless platform, for driving a dialog by keys.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// UseHeadlessDrawing = false makes frames go through Skia, so CaptureRenderedFrame has real
    /// pixels to check.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class DialogTests
{
    [AvaloniaFact]
    public void ApplyTakesTheFocusAgainAfterItWasDisabledWhileFocused()
    {
        var owner = new Window();
        owner.Show();
        Task<int[]?> chosen = Dialogs.CustomLayout(owner, 5, 1);
        Window dialog = owner.OwnedWindows.Single();
        TextBox[] boxes = dialog.GetVisualDescendants().OfType<TextBox>().ToArray();
        PillButton apply = dialog.GetVisualDescendants().OfType<PillButton>().Single(b => b.Text == "Apply");
        void Type(TextBox box, string text)
        {
            box.Focus();
            box.Text = text;
            dialog.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        }

        Type(boxes[1], "2");
        Assert.True(apply.IsFocused && !apply.IsEnabled, "5 x 2 turns Apply off while it has the focus");
        Type(boxes[0], "1");
        Type(boxes[1], "5");
        Assert.True(apply.IsFocused && apply.IsEnabled, "Tab gives Apply the focus again");
        // Apply sits at (156, 132), so its dotted ring runs along row 135, in the text colour.
        using (var frame = dialog.CaptureRenderedFrame()!)
        using (var pixels = frame.Lock())
        {
            var row = new byte[pixels.RowBytes];
            Marshal.Copy(pixels.Address + 135 * pixels.RowBytes, row, 0, row.Length);
            // Counts dark pixels from x 165 to 230, judged by the first and third byte of each
            // 4-byte pixel. A dotted ring darkens about half of these 66, so a solid line or no
            // ring falls outside 20 to 45.
            Assert.InRange(Enumerable.Range(165, 66).Count(x => row[x * 4] < 150 && row[x * 4 + 2] < 150), 20, 45);
        }
        dialog.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Runs the UI work queued by the key release, so the task is complete before Result is
        // read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { 1, 5 }, chosen.Result);
    }
}

/*
 * Starts Avalonia with the embedded Inter font as the default family, a light Fluent theme, and a
 * MainForm as the main window. Arguments are kept in Program.Args so App can read them once the
 * framework is ready. "--shots", "--fulltest" and "--check" attach test runs to the window's
 * Opened event. Any other first argument not starting with '-' is treated as an address to connect
 * to when the window opens.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Vwp19Control;

internal static class Program
{
    /// <summary>The UI font is embedded in the bundle (Fonts.Inter), so it is identical on Windows and
    /// Unix.</summary>
    internal const string InterFont = "avares://Avalonia.Fonts.Inter/Assets#Inter";

    [STAThread]
    static int Main(string[] args)
    {
        // Stored before startup because OnFrameworkInitializationCompleted reads it while
        // StartWithClassicDesktopLifetime is running.
        Args = args;
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = InterFont })
            .StartWithClassicDesktopLifetime(args);
    }

    internal static string[] Args = Array.Empty<string>();
}

public sealed class App : Application
{
    public override void Initialize()
    {
        Name = AppInfo.Title;
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        // Gives controls built in code the same Inter family used as the application default.
        Look.Family = new Avalonia.Media.FontFamily(Program.InterFont);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var form = new MainForm();
            desktop.MainWindow = form;
            string[] a = Program.Args;
            // Each mode needs a minimum argument count; with too few, the check falls through to
            // the next branch. For --fulltest, a fourth argument of "hw" sets the final flag.
            if (a.Length >= 2 && a[0] == "--shots")
                form.Opened += (_, _) => SelfCheck.Shots(form, a[1], a.Length > 2 ? a[2] : null, a.Length > 3 ? a[3] : null);
            else if (a.Length >= 3 && a[0] == "--fulltest")
                form.Opened += (_, _) => FullTest.Run(form, a[1], a[2], a.Length > 3 && a[3] == "hw");
            else if (a.Length >= 3 && a[0] == "--check")
                form.Opened += (_, _) => SelfCheck.Run(form, a[1], a[2]);
            else if (a.Length > 0 && !a[0].StartsWith("-", StringComparison.Ordinal))
                form.Opened += (_, _) => form.ConnectTo(a[0]);
        }
        base.OnFrameworkInitializationCompleted();
    }
}

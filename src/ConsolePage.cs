/*
 * Builds a console page with a scrolling, colour-coded traffic log, a command line that sends
 * typed text through the main form, and a reference list whose entries fill that command line on
 * double-tap. Append records each log entry twice: once as plain text in lines, which Copy uses,
 * and once as two coloured runs in the text block. Trimming and Clear keep these two stores in
 * step. Each command that is sent goes into a history that Up and Down step through. After every
 * send, historyPos sits one past the newest entry.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Vwp19Control;

/// <summary>Console: the traffic log (top) and a direct command line, plus a command reference.</summary>
public sealed class ConsolePage : Page
{
    readonly SelectableTextBlock log;
    readonly ScrollViewer logScroll;
    readonly TextBox input;
    readonly List<string> history = new();
    /// <summary>
    /// Plain-text copy of the log with one entry per Append call. It must stay aligned with
    /// log.Inlines, which holds exactly two runs per entry.
    /// </summary>
    readonly List<string> lines = new();
    /// <summary>
    /// Ranges from 0 to history.Count. The value history.Count means "past the newest entry", where
    /// Down shows an empty line.
    /// </summary>
    int historyPos;

    public ConsolePage(MainForm app) : base(app, "Console", "Every command and response, plus a line for typing commands directly.")
    {
        {
            var card = AddCard(new Card("Log"), 396);
            log = new SelectableTextBlock
            {
                FontFamily = Look.MonoFamily,
                FontSize = 12,
                Foreground = Look.Brush(Color.FromRgb(0xDC, 0xDC, 0xDC)),
                Margin = new Thickness(8, 6),
            };
            logScroll = new ScrollViewer
            {
                Content = log,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            };
            card.Add(new Border { Width = 664, Height = 290, Background = Look.Brush(Color.FromRgb(0x18, 0x1A, 0x22)),
                Child = logScroll }, 18, 48);
            input = card.Add(Look.Box("", 400), 18, 348);
            input.FontFamily = Look.MonoFamily;
            input.MaxLength = Api.MaxLineLength;
            // Tunnel routing lets this handler see Enter, Up and Down before the TextBox acts on
            // them, so those keys can be claimed here.
            input.AddHandler(InputElement.KeyDownEvent, InputKeyDown, RoutingStrategies.Tunnel);
            var send = card.Add(new PillButton("Send", ButtonKind.Primary, 80), 428, 346);
            var clear = card.Add(new PillButton("Clear", ButtonKind.Soft, 76), 516, 346);
            var copy = card.Add(new PillButton("Copy", ButtonKind.Soft, 82), 600, 346);
            send.Click += (_, _) => SendInput();
            clear.Click += (_, _) =>
            {
                // Both stores are emptied together so the two-runs-per-line pairing that Append's
                // trimming depends on still holds.
                lines.Clear();
                log.Inlines.Clear();
            };
            copy.Click += (_, _) => CopyLog();
        }
        {
            var card = AddCard(new Card("Command reference (double-click to use)"), 420);
            var list = new ListBox { Width = 664, Height = 356, Background = Brushes.White };
            foreach (var kp in Api.Reference)
            {
                // Two columns per row: command on the left, meaning on the right; double-tapping fills the input.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("250,*") };
                var key = Look.Label(kp.Key, Look.Mono, Look.Text);
                var text = Look.Label(kp.Value, Look.Body, Look.Text);
                Grid.SetColumn(text, 1);
                grid.Children.Add(key);
                grid.Children.Add(text);
                // Tag keeps the bare command string, so the double-tap handler can read it without
                // looking inside the grid.
                list.Items.Add(new ListBoxItem { Content = grid, Tag = kp.Key, Padding = new Thickness(8, 4), MinHeight = 0 });
            }
            list.DoubleTapped += (_, _) =>
            {
                if (list.SelectedItem is ListBoxItem item)
                {
                    input.Text = (string)item.Tag!;
                    input.Focus();
                    input.CaretIndex = input.Text.Length;
                }
            };
            card.Add(list, 18, 48);
        }
    }

    void InputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SendInput();
        }
        else if (e.Key == Key.Up && history.Count > 0)
        {
            // Up steps back and stops at the oldest entry. With 3 entries and historyPos 3 after a
            // send, repeated Up shows history[2], [1], [0], then stays on [0].
            historyPos = Math.Max(0, historyPos - 1);
            input.Text = history[historyPos];
            input.CaretIndex = input.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && history.Count > 0)
        {
            // Down steps forward as far as Count, and reaching Count clears the input. For
            // example, with 3 entries, historyPos 2 becomes 3 and the line empties.
            historyPos = Math.Min(history.Count, historyPos + 1);
            input.Text = historyPos < history.Count ? history[historyPos] : "";
            input.CaretIndex = input.Text.Length;
            e.Handled = true;
        }
    }

    void SendInput()
    {
        string cmd = Api.Normalize(input.Text ?? "");
        if (cmd.Length == 0)
            return;
        // If App.Send refuses the command, the input text and history are left untouched so the
        // user can retry without retyping.
        if (!App.Send(cmd, null))
            return;
        // Repeating the same command back to back adds only one history entry.
        if (history.Count == 0 || history[history.Count - 1] != cmd)
            history.Add(cmd);
        historyPos = history.Count;
        input.Text = "";
    }

    async void CopyLog()
    {
        if (lines.Count == 0)
            return;
        var top = TopLevel.GetTopLevel(this);
        if (top?.Clipboard == null)
            return;
        // Another program may hold the clipboard at the moment of the click.
        try
        {
            await top.Clipboard.SetTextAsync(string.Join(Environment.NewLine, lines));
            App.Status("Log copied", Look.Good);
        }
        catch (Exception)
        {
            App.Status("The clipboard is in use by another program. Press Copy again.", Look.Warn);
        }
    }

    /// <summary>Append one line to the log, with a timestamp and a direction marker.</summary>
    public void Append(LogKind kind, string text)
    {
        Color c;
        string tag;
        switch (kind)
        {
            case LogKind.Sent: c = Color.FromRgb(0x82, 0xAA, 0xFF); tag = ">> "; break;
            case LogKind.Received: c = Color.FromRgb(0x78, 0xDC, 0x8C); tag = "<< "; break;
            case LogKind.Error: c = Color.FromRgb(0xFF, 0x78, 0x78); tag = "!! "; break;
            default: c = Color.FromRgb(0xAA, 0xB0, 0xBE); tag = "-- "; break;
        }
        // Past 3000 lines, the oldest 1000 are dropped from both stores, which means 2000 inlines
        // because each line is two runs. At 3001 lines and 6002 inlines, the stores drop to 2001
        // lines and 4002 inlines before the new line is added.
        if (lines.Count > 3000)
        {
            lines.RemoveRange(0, 1000);
            log.Inlines.RemoveRange(0, 2000);
        }
        string stamp = DateTime.Now.ToString("HH:mm:ss.fff") + "  ";
        lines.Add(stamp + tag + text);
        log.Inlines.Add(new Run(stamp) { Foreground = Look.Brush(Color.FromRgb(0x6E, 0x74, 0x82)) });
        log.Inlines.Add(new Run(tag + text + "\n") { Foreground = Look.Brush(c) });
        // Posted at Background priority so the scroll runs after higher-priority pending work such
        // as layout of the new runs.
        Dispatcher.UIThread.Post(() => logScroll.ScrollToEnd(), DispatcherPriority.Background);
    }
}

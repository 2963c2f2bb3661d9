/*
 * Holds the program's fixed version, model and tagline strings; the window title is the model
 * followed by " Control".
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Vwp19Control
{
    public static class AppInfo
    {
        public const string Version = "3.2.4";
        public const string Model = "BG-UHD-VWP19";
        public const string Tagline = "4K UHD Advanced Multi Input Video Wall Processor";
        public const string Title = Model + " Control";
    }
}

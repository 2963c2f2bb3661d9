/*
 * Api turns user choices into protocol command text: each builder splices its arguments, or tokens
 * looked up by index in the arrays, into a fixed prefix. Those arrays also give the choices the
 * protocol accepts. A second group of helpers turns window sizes into bezels and back, rounds x to
 * even, validates IPv4 text and derives a .1 gateway. WallLayout pairs a layout code with its
 * column and row counts, and custom arrangements reuse the 3X3 code. TimeoutFor reads a command
 * through Normalize, so spacing and letter case don't change the timeout chosen. Reference pairs
 * example commands with their descriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vwp19Control
{
    /// <summary>
    /// Builds the command strings for the unit's Telnet control protocol, one
    /// command per call, without a line ending.
    /// </summary>
    public static class Api
    {
        public const int TelnetPort = 23;
        /// <summary>
        /// TimeoutFor returns this for every command except a rotation preset load.
        /// </summary>
        public const int DefaultTimeoutMs = 10000;
        public const int MaxLineLength = 128;

        public const string SuccessToken = "[Success]";
        public const string FailedToken = "[Failed]";

        public const int Outputs = 9;
        public const int WallWindows = 9;
        /// <summary>
        /// Six, matching the six cells in the SET ROT RTE reference example.
        /// </summary>
        public const int RotationWindows = 6;
        public const int PresetCount = 8;

        /// <summary>
        /// SetVideoSource sends its number unchanged, while the reference numbers inputs from 1, so
        /// index 1 (HDMI) is sent as 2.
        /// </summary>
        public static readonly string[] VideoSources = { "Mini DP", "HDMI", "USB-C", "VGA", "YPbPr", "CVBS" };
        public static readonly string[] AudioSources = { "Embedded", "Analog L/R", "SPDIF" };

        /// <summary>
        /// Resolution codes are 1-based, so code = index + 1: index 12, 3840x2160p@60, is code 13
        /// as in the reference. SetResolution sends its number unchanged, so the caller adds the 1.
        /// </summary>
        public static readonly string[] Resolutions =
        {
            "720x480p@60",  "720x576p@50",
            "1280x720p@60", "1280x720p@50",
            "1920x1080i@60", "1920x1080i@50",
            "1920x1080p@60", "1920x1080p@59", "1920x1080p@50", "1920x1080p@30", "1920x1080p@29", "1920x1080p@25",
            "3840x2160p@60", "3840x2160p@50", "3840x2160p@30", "3840x2160p@29", "3840x2160p@25",
            "4096x2160p@60"
        };

        /// <summary>
        /// Each token array is parallel to the Names array after it, e.g. Ranges[1] "LIMIT" is
        /// shown as RangeNames[1]. The setters index the token array directly, so an out-of-range
        /// index throws IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] ColorSpaces = { "YUV422", "YUV444", "RGB444" };
        public static readonly string[] ColorSpaceNames = { "YUV 4:2:2", "YUV 4:4:4", "RGB 4:4:4" };
        public static readonly string[] Ranges = { "FULL", "LIMIT" };
        public static readonly string[] RangeNames = { "Full Range (0-255)", "Limited Range (16-235)" };
        public static readonly string[] Flips = { "OFF", "V", "H", "HV" };
        public static readonly string[] FlipNames = { "Off", "Vertical", "Horizontal", "Horizontal + Vertical" };
        /// <summary>
        /// Shared by SetBlackWhiteExt and SetGamma, which accept the same four values.
        /// </summary>
        public static readonly string[] Levels = { "OFF", "0.7", "0.6", "0.5" };
        public static readonly string[] LevelNames = { "Off", "1 / 0.7", "1 / 0.6", "1 / 0.5" };
        public static readonly string[] Tones = { "OFF", "SKIN", "GREEN" };
        public static readonly string[] ToneNames = { "Off", "Skin tone", "Green" };

        /// <summary>
        /// SetEdid sends the port number raw; the reference numbers HDMI 1, DP 2, USB-C 3, so port
        /// = index + 1.
        /// </summary>
        public static readonly string[] EdidPorts = { "HDMI", "DP", "USB-C" };
        public static readonly string[] EdidTypes = { "FHD", "4K" };
        public static readonly string[] EdidTypeNames = { "1080p (FHD)", "4K UHD" };

        // 13 arrangements (cols X rows), then "FULL", the full-picture mode.
        public static readonly WallLayout[] WallLayouts = new WallLayout[]
        {
            // Cols x Rows.
            new WallLayout("1X1", 1, 1), new WallLayout("1X2", 1, 2), new WallLayout("1X3", 1, 3), new WallLayout("1X4", 1, 4),
            new WallLayout("2X1", 2, 1), new WallLayout("2X2", 2, 2), new WallLayout("2X3", 2, 3), new WallLayout("2X4", 2, 4),
            new WallLayout("3X1", 3, 1), new WallLayout("3X2", 3, 2), new WallLayout("3X3", 3, 3),
            new WallLayout("4X1", 4, 1), new WallLayout("4X2", 4, 2),
            new WallLayout("FULL", 1, 1)
        };

        /// <summary>The fixed rotation layouts 1-11.</summary>
        public static readonly string[] RotationLayouts =
        {
            "3x1 rotated 90°, left", "3x1 rotated 90°, centre", "3x1 rotated 90°, right", "3x1 rotated 90°",
            "3x2 rotated 90°, left", "3x2 rotated 90°, centre", "3x2 rotated 90°, right", "3x2 rotated 90°",
            "Pinwheel", "Hollow square", "Cross"
        };

        // A custom arrangement is sent under this layout code.
        public const string CustomWallBase = "3X3";

        /// <summary>A custom arrangement of cols x rows windows.</summary>
        public static WallLayout CustomWallLayout(int cols, int rows) { return new WallLayout(CustomWallBase, cols, rows, true); }

        /// <summary>The index of a predefined layout of the given arrangement, or -1.</summary>
        public static int FindWallLayout(int cols, int rows)
        {
            // FULL is skipped because it also carries 1x1; a 1x1 request therefore returns 0
            // ("1X1"), never the FULL entry.
            for (int i = 0; i < WallLayouts.Length; i++)
                if (!WallLayouts[i].IsFull && WallLayouts[i].Cols == cols && WallLayouts[i].Rows == rows) return i;
            // Any arrangement not in the table, such as 4x3, gives -1.
            return -1;
        }

        // Maximum bezels, scaled with the source: 200 x 120 at 1920 x 1080.
        public static int MaxSideBezel(int sourceWidth) { return sourceWidth * 200 / 1920; }
        /// <summary>
        /// Integer arithmetic truncates: a 1280-wide source allows 256000 / 1920 = 133, and 3840 x
        /// 2160 allows 400 x 240.
        /// </summary>
        public static int MaxTopBezel(int sourceHeight) { return sourceHeight * 120 / 1080; }

        /// <summary>How wide each window is given a bezel between every two.</summary>
        public static int BezelWindowSize(int canvas, int count, int bezel) { return (canvas - (count - 1) * bezel) / count; }

        /// <summary>The bezel that gives <paramref name="count"/> windows of <paramref name="size"/> over
        /// <paramref name="canvas"/> pixels. When some bezel up to <paramref name="max"/> gives exactly
        /// that size, the smallest such bezel is returned; otherwise the nearest estimate, kept within
        /// 0 to <paramref name="max"/>.</summary>
        public static int BezelOf(int canvas, int count, int size, int max)
        {
            // One window has no gap beside it, and returning here also keeps the division by count
            // - 1 below from dividing by zero.
            if (count < 2) return 0;
            // The integer division in BezelWindowSize lets neighbouring bezels give the same size.
            // For 1920 over 3 windows, bezels 2 and 3 both give 638, and scanning upward returns
            // 2.
            for (int b = 0; b <= max; b++)
                if (BezelWindowSize(canvas, count, b) == size) return b;
            // Solves canvas = count * size + (count - 1) * bezel for the bezel. A size too big to
            // fit, e.g. 700 x 3 over 1920, gives -90 and is clamped to 0.
            int fit = (int)Math.Round((double)(canvas - count * size) / (count - 1));
            return Math.Max(0, Math.Min(max, fit));
        }

        /// <summary>The limits of rotation, for showing to the user.</summary>
        public const string RotationNote =
            "Rotation is supported with a source up to 1080p. With a 4K source some displays show the unit's own message or go blank.";

        public const int LayoutSettleMs = 3000;

        // Output 0 means ALL.
        public static string Out(int output) { return output == 0 ? "ALL" : output.ToString(CultureInfo.InvariantCulture); }

        public static string SetVideoSource(int src) { return "SET VID SRC " + src; }
        public static string SetAudioSource(int src) { return "SET AUD SRC " + src; }
        public static string SetResolution(int output, int res) { return "SET OUT RES " + Out(output) + " " + res; }
        public static string SetColorSpace(int output, int index) { return "SET OUT CLR " + Out(output) + " " + ColorSpaces[index]; }
        public static string SetRange(int output, int index) { return "SET OUT RNG " + Out(output) + " " + Ranges[index]; }
        public static string SetFlip(int output, int index) { return "SET OUT FLP " + Out(output) + " " + Flips[index]; }
        public static string SetBlackWhiteExt(int output, int index) { return "SET OUT BWE " + Out(output) + " " + Levels[index]; }
        public static string SetGamma(int output, int index) { return "SET OUT GAM " + Out(output) + " " + Levels[index]; }
        public static string SetTone(int output, int index) { return "SET OUT TON " + Out(output) + " " + Tones[index]; }
        /// <summary>
        /// attr goes in verbatim: SetPicture("BRI", 0, 128) gives "SET OUT BRI ALL 128".
        /// </summary>
        public static string SetPicture(string attr, int output, int value) { return "SET OUT " + attr + " " + Out(output) + " " + value; }

        /// <summary>
        /// Only the code is sent, so a custom layout sends "3X3" and its own cols and rows don't
        /// appear in this command.
        /// </summary>
        public static string SetWallLayout(WallLayout layout) { return "SET WAL LAY " + layout.Code; }
        /// <summary>
        /// The number of cells isn't checked here; {1, 2, 3} gives "SET WAL RTE 1 2 3".
        /// </summary>
        public static string SetWallRoute(int[] cells) { return "SET WAL RTE " + Join(cells); }
        public static string SetWallWindow(int window, int x, int y, int w, int h)
        {
            // x is sent even; y, w and h as given.
            return "SET WAL WIN " + Join(new[] { window, EvenX(x), y, w, h });
        }
        /// <summary>
        /// n goes out unchanged; the reference gives presets 1-8, matching PresetCount.
        /// </summary>
        public static string SaveWallPreset(int n) { return "SET WAL SAV " + n; }
        public static string LoadWallPreset(int n) { return "SET WAL LOD " + n; }

        public static string SetRotationLayout(int n) { return "SET ROT LAY " + n; }
        public static string SetRotationRoute(int[] cells) { return "SET ROT RTE " + Join(cells); }
        public static string SetRotationWindow(int window, int x, int y, int w, int h, int angle)
        {
            // x is made even as for wall windows, with the angle sent last.
            return "SET ROT ANY " + Join(new[] { window, EvenX(x), y, w, h, angle });
        }
        public static string SaveRotationPreset(int n) { return "SET ROT SAV " + n; }
        public static string LoadRotationPreset(int n) { return "SET ROT LOD " + n; }

        /// <summary>
        /// The port is sent raw and typeIndex selects "FHD" or "4K".
        /// </summary>
        public static string SetEdid(int port, int typeIndex) { return "SET EDI TYP " + port + " " + EdidTypes[typeIndex]; }
        public static string NetworkDhcp() { return "SET NET DHC"; }
        /// <summary>
        /// The address isn't checked here; IsValidIPv4 is a separate check.
        /// </summary>
        public static string NetworkStatic(string ip) { return "SET NET STA " + ip; }
        public const string Reboot = "SET SYS RBT";
        public const string FactoryReset = "SET SYS RST";

        /// <summary>Loading a rotation preset takes the unit about 8 s, so its
        /// command timeout is raised above the 10 s default.</summary>
        public static int TimeoutFor(string command)
        {
            // "  set rot  lod 3" normalizes to "SET ROT LOD 3", so it matches and gets 20000.
            if (Normalize(command).StartsWith("SET ROT LOD", StringComparison.Ordinal))
                return 20000;
            return DefaultTimeoutMs;
        }

        /// <summary>Collapses internal whitespace - a command with a doubled space
        /// should read exactly like the same command typed with single gaps.</summary>
        public static string Normalize(string command)
        {
            // Trim strips any whitespace at the ends, but inside only spaces and tabs split parts.
            // The result is also upper-cased, and blank input returns an empty string.
            string[] parts = command.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts).ToUpperInvariant();
        }

        /// <summary>Rounds x down to an even value.</summary>
        public static int EvenX(int x) { return x & ~1; }

        public static bool IsValidIPv4(string text)
        {
            // Null becomes an empty string, which splits into one empty octet and fails the count
            // check.
            string[] octets = (text ?? "").Trim().Split('.');
            if (octets.Length != 4) return false;
            foreach (string o in octets)
            {
                // At most three characters, so "0001" is rejected while "010" passes as 10.
                if (o.Length == 0 || o.Length > 3) return false;
                int n;
                // NumberStyles.None refuses signs and inner whitespace, so "+1" or " 2" between
                // dots fails.
                if (!int.TryParse(o, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > 255) return false;
            }
            return true;
        }

        /// <summary>The .1 gateway of the /24 network the address is in, or
        /// empty for an invalid address.</summary>
        public static string GatewayFor(string ip)
        {
            if (!IsValidIPv4(ip)) return "";
            string[] octets = ip.Trim().Split('.');
            return int.Parse(octets[0]) + "." + int.Parse(octets[1]) + "." + int.Parse(octets[2]) + ".1";
        }

        /// <summary>
        /// Each pair is an example command in the builders' format with its description, in
        /// protocol numbering.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Reference = new[]
        {
            Ref("SET VID SRC 2", "Video input: 1 DP, 2 HDMI, 3 USB-C, 4 VGA, 5 YPbPr, 6 CVBS"),
            Ref("SET AUD SRC 1", "Audio input: 1 Embedded, 2 L/R, 3 SPDIF"),
            Ref("SET OUT RES ALL 13", "Output resolution 1-18 (13 = 3840x2160p60)"),
            Ref("SET OUT CLR ALL RGB444", "Colour space: YUV422, YUV444, RGB444"),
            Ref("SET OUT RNG ALL FULL", "Colour range: FULL, LIMIT"),
            Ref("SET OUT FLP 1 OFF", "Flip: OFF, V, H, HV"),
            Ref("SET OUT BRI ALL 128", "Brightness 0-255"),
            Ref("SET OUT SAT ALL 128", "Saturation 0-255"),
            Ref("SET OUT CON ALL 128", "Contrast 0-255"),
            Ref("SET OUT HUE ALL 128", "Hue 0-255"),
            Ref("SET OUT BWE ALL OFF", "B/W extension: OFF, 0.7, 0.6, 0.5"),
            Ref("SET OUT GAM ALL OFF", "Gamma: OFF, 0.7, 0.6, 0.5"),
            Ref("SET OUT TON ALL OFF", "Colour tone: OFF, SKIN, GREEN"),
            Ref("SET WAL LAY 3X3", "Wall layout (cols X rows) or FULL"),
            Ref("SET WAL RTE 1 2 3 4 5 6 7 8 9", "HDMI port shown on outputs 1-9"),
            Ref("SET WAL WIN 1 0 0 640 360", "Wall window: win x y w h, in source pixels"),
            Ref("SET WAL SAV 1", "Save wall preset 1-8"),
            Ref("SET WAL LOD 1", "Recall wall preset 1-8"),
            Ref("SET ROT LAY 1", "Fixed rotation layout 1-11"),
            Ref("SET ROT RTE 1 2 3 4 5 6", "Rotation cell shown on outputs 1-6"),
            Ref("SET ROT ANY 1 0 0 640 540 45", "Rotation window: win x y w h angle"),
            Ref("SET ROT SAV 1", "Save rotation preset 1-8"),
            Ref("SET ROT LOD 1", "Recall rotation preset 1-8 (takes ~8 s)"),
            Ref("SET EDI TYP 1 4K", "EDID: 1 HDMI, 2 DP, 3 USB-C; FHD or 4K"),
            Ref("SET NET DHC", "DHCP (applies after reboot)"),
            Ref("SET NET STA 192.168.1.100", "Static IP, /24, gateway .1 (after reboot)"),
            Ref("SET SYS RBT", "Reboot"),
            Ref("SET SYS RST", "Restore factory defaults")
        };

        static KeyValuePair<string, string> Ref(string cmd, string text) { return new KeyValuePair<string, string>(cmd, text); }

        /// <summary>
        /// Invariant culture keeps digits and minus signs the same whatever the machine's locale.
        /// </summary>
        static string Join(int[] values)
        {
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++) parts[i] = values[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// Immutable once built, since every field is readonly.
    /// </summary>
    public sealed class WallLayout
    {
        public readonly string Code;
        public readonly int Cols, Rows;
        public readonly bool IsCustom;
        /// <summary>
        /// A layout built without the flag is a predefined one.
        /// </summary>
        public WallLayout(string code, int cols, int rows) : this(code, cols, rows, false) { }
        public WallLayout(string code, int cols, int rows, bool isCustom) { Code = code; Cols = cols; Rows = rows; IsCustom = isCustom; }
        /// <summary>
        /// Compares the code, so a custom layout, sent as "3X3", is never full.
        /// </summary>
        public bool IsFull { get { return Code == "FULL"; } }
        /// <summary>
        /// A predefined 2X2 reads "2x2", a custom 4x3 "Custom 4x3", and FULL "Full".
        /// </summary>
        public string Label { get { return IsFull ? "Full" : (IsCustom ? "Custom " : "") + Cols + "x" + Rows; } }
    }
}

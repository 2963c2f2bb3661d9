// A stand-in for the video wall processor, which these machines don't have. It is not the unit: it
// plays the unit's Telnet command line (TCP, one command per line, echoed, then [Success] or [Failed])
// and its answer to Find (UDP 5002), written from what the program sends and reads.
// Start: dotnet run --project stubs/MockUnit -- [--port N] [--ip A.B.C.D]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Reads --port and --ip pairs from the arguments, then accepts TCP clients on that port, one
// background thread each, while another thread answers Find on UDP 5002. A client's bytes are
// split into lines at CR or LF, with other bytes outside printable ASCII dropped. Answer
// upper-cases a line, picks the rule keyed by its first three words, checks the remaining words
// with it, then echoes the line and writes the verdict. SET NET rules only store pending settings,
// which SET SYS RBT copies into those Find reports and SET SYS RST resets to DHCP off and the
// start address, all under the net lock.
int port = 23;
string startIp = "127.0.0.1";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
    else if (args[i] == "--ip") startIp = args[i + 1];
}

// The network settings it reports to Find, and those written with SET NET that a reboot applies.
var net = new object();
bool dhcp = false, pendingDhcp = false;
string ip = startIp, pendingIp = startIp;

bool Int(string s, int lo, int hi) =>
    int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v) && v >= lo && v <= hi;
bool Whole(string s) => Int(s, int.MinValue, int.MaxValue);
bool OneOf(string s, params string[] options) => Array.IndexOf(options, s) >= 0;
bool Out(string s) => s == "ALL" || Int(s, 1, 9);
bool IsIp(string s) => s.Split('.') is { Length: 4 } p && p.All(o => o.Length is > 0 and <= 3 && o.All(char.IsAsciiDigit) && Int(o, 0, 255));
bool Net(bool toDhcp, string address)
{
    lock (net) { pendingDhcp = toDhcp; pendingIp = address; }
    return true;
}
bool Reboot()
{
    lock (net) { dhcp = pendingDhcp; ip = pendingIp; }
    return true;
}
bool Reset()
{
    lock (net) { dhcp = pendingDhcp = false; ip = pendingIp = startIp; }
    return true;
}

// The command set: the first three words, and a check of the values after them.
string[] levels = { "OFF", "0.7", "0.6", "0.5" };
var rules = new Dictionary<string, Func<string[], bool>>
{
    ["SET VID SRC"] = a => a.Length == 1 && Int(a[0], 1, 6),
    ["SET AUD SRC"] = a => a.Length == 1 && Int(a[0], 1, 3),
    ["SET OUT RES"] = a => a.Length == 2 && Out(a[0]) && Int(a[1], 1, 18),
    ["SET OUT CLR"] = a => a.Length == 2 && Out(a[0]) && OneOf(a[1], "YUV422", "YUV444", "RGB444"),
    ["SET OUT RNG"] = a => a.Length == 2 && Out(a[0]) && OneOf(a[1], "FULL", "LIMIT"),
    ["SET OUT FLP"] = a => a.Length == 2 && Out(a[0]) && OneOf(a[1], "OFF", "V", "H", "HV"),
    ["SET OUT BWE"] = a => a.Length == 2 && Out(a[0]) && OneOf(a[1], levels),
    ["SET OUT GAM"] = a => a.Length == 2 && Out(a[0]) && OneOf(a[1], levels),
    ["SET OUT TON"] = a => a.Length == 2 && Out(a[0]) && OneOf(a[1], "OFF", "SKIN", "GREEN"),
    ["SET WAL LAY"] = a => a.Length == 1 && OneOf(a[0], "1X1", "1X2", "1X3", "1X4", "2X1", "2X2", "2X3", "2X4",
        "3X1", "3X2", "3X3", "4X1", "4X2", "FULL"),
    ["SET WAL RTE"] = a => a.Length == 9 && a.All(p => Int(p, 1, 9)),
    ["SET WAL WIN"] = a => a.Length == 5 && Int(a[0], 1, 9) && Whole(a[1]) && Whole(a[2])
        && Int(a[3], 1, int.MaxValue) && Int(a[4], 1, int.MaxValue),
    ["SET ROT LAY"] = a => a.Length == 1 && Int(a[0], 1, 11),
    ["SET ROT RTE"] = a => a.Length == 6 && a.All(p => Int(p, 1, 6)),
    ["SET ROT ANY"] = a => a.Length == 6 && Int(a[0], 1, 6) && Whole(a[1]) && Whole(a[2])
        && Int(a[3], 1, int.MaxValue) && Int(a[4], 1, int.MaxValue) && Int(a[5], 0, 359),
    ["SET EDI TYP"] = a => a.Length == 2 && Int(a[0], 1, 3) && OneOf(a[1], "FHD", "4K"),
    ["SET NET DHC"] = a => a.Length == 0 && Net(true, ip),
    ["SET NET STA"] = a => a.Length == 1 && IsIp(a[0]) && Net(false, a[0]),
    ["SET SYS RBT"] = a => a.Length == 0 && Reboot(),
    ["SET SYS RST"] = a => a.Length == 0 && Reset(),
};
foreach (string attr in new[] { "BRI", "SAT", "CON", "HUE" })
    rules["SET OUT " + attr] = a => a.Length == 2 && Out(a[0]) && Int(a[1], 0, 255);
foreach (string preset in new[] { "SET WAL SAV", "SET WAL LOD", "SET ROT SAV", "SET ROT LOD" })
    rules[preset] = a => a.Length == 1 && Int(a[0], 1, 8);

void Write(Stream s, string text)
{
    byte[] data = Encoding.ASCII.GetBytes(text + "\r\n");
    s.Write(data, 0, data.Length);
}

void Answer(Stream s, string line)
{
    string text = line.Trim();
    if (text.Length == 0) return;
    string[] words = text.ToUpperInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    bool ok = words.Length >= 3 && rules.TryGetValue(string.Join(" ", words, 0, 3), out var rule) && rule(words[3..]);
    Write(s, text);
    // Recalling a rotation preset takes the unit about 8 s.
    if (ok && words[1] == "ROT" && words[2] == "LOD") Thread.Sleep(8000);
    string answer = ok ? "[Success]" : "[Failed]";
    Write(s, answer);
    Console.WriteLine("<< " + text + "    >> " + answer);
}

void Serve(TcpClient client)
{
    Console.WriteLine("-- connected from " + client.Client.RemoteEndPoint);
    using (client)
    {
        try
        {
            Stream s = client.GetStream();
            var line = new StringBuilder();
            var buffer = new byte[1024];
            int n;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < n; i++)
                {
                    if (buffer[i] == '\r' || buffer[i] == '\n') { Answer(s, line.ToString()); line.Clear(); }
                    else if (buffer[i] >= 32 && buffer[i] < 127) line.Append((char)buffer[i]);
                }
        }
        catch (IOException) { }
    }
    Console.WriteLine("-- disconnected");
}

void Find()
{
    UdpClient udp;
    try { udp = new UdpClient(new IPEndPoint(IPAddress.Any, 5002)); }
    catch (SocketException e) { Console.WriteLine("-- UDP 5002 is taken, Find gets no answer: " + e.Message); return; }
    while (true)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        byte[] request = udp.Receive(ref from);
        if (!request.SequenceEqual(new byte[] { 0, 4, 0, 4 })) continue;
        var reply = new byte[65];
        reply[2] = 0x80;
        byte[] address;
        lock (net)
        {
            reply[4] = (byte)(dhcp ? 1 : 0);
            address = IPAddress.Parse(ip).GetAddressBytes();
        }
        Encoding.ASCII.GetBytes("MOCKUNIT").CopyTo(reply, 5);
        new byte[] { 0x02, 0x00, 0x5E, 0x10, 0x20, 0x30 }.CopyTo(reply, 21);
        address.CopyTo(reply, 27);
        new byte[] { 255, 255, 255, 0 }.CopyTo(reply, 31);
        new byte[] { address[0], address[1], address[2], 1 }.CopyTo(reply, 35);
        Encoding.ASCII.GetBytes("MOCK VIDEO WALL").CopyTo(reply, 49);
        udp.Send(reply, reply.Length, from);
        Console.WriteLine("-- Find from " + from + ", answered " + new IPAddress(address));
    }
}

var listener = new TcpListener(IPAddress.Any, port);
listener.Start();
Console.WriteLine("Mock unit on TCP port " + port + ", Find on UDP 5002 answers " + startIp);
new Thread(Find) { IsBackground = true }.Start();
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

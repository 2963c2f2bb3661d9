/*
 * Finds devices on the local IPv4 networks over UDP. Search walks each up, non-loopback interface,
 * binds a socket to that interface's address and sends the fixed request to both the limited
 * broadcast and the interface's subnet broadcast on Port. It then reads replies until timeoutMs
 * has passed for that interface, so a search over three interfaces can take about three times
 * timeoutMs. Parse turns each valid reply into a DiscoveredDevice. Results are keyed by IP
 * address, so the same device heard twice is listed once. Socket and interface errors are
 * swallowed, and an interface that fails simply adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Vwp19Control
{
    /// <summary>
    /// Device search: broadcast a 4-byte request on the
    /// control-server UDP port, then collect the replies.
    /// </summary>
    public sealed class DiscoveredDevice
    {
        public string Ip = "", Mask = "", Gateway = "", Mac = "", HostName = "", Model = "";
        public bool Dhcp;
    }

    public static class Discovery
    {
        public const int Port = 5002;
        private static readonly byte[] Request = { 0x00, 0x04, 0x00, 0x04 };

        public static List<DiscoveredDevice> Search(int timeoutMs)
        {
            var found = new Dictionary<string, DiscoveredDevice>();
            var nics = LocalInterfaces();
            if (nics.Count == 0) nics.Add(new KeyValuePair<IPAddress, IPAddress>(IPAddress.Any, IPAddress.Broadcast));

            foreach (var nic in nics)
            {
                Socket? sock = null;
                try
                {
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sock.EnableBroadcast = true;
                    sock.Bind(new IPEndPoint(nic.Key, 0));
                    // The short receive timeout makes ReceiveFrom throw a SocketException every
                    // 150 ms when nothing arrives, so the loop can recheck the stopwatch instead
                    // of blocking past timeoutMs.
                    sock.ReceiveTimeout = 150;

                    TrySend(sock, IPAddress.Broadcast);
                    if (!nic.Value.Equals(IPAddress.Broadcast)) TrySend(sock, nic.Value);

                    var buffer = new byte[512];
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        try
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            int len = sock.ReceiveFrom(buffer, ref from);
                            var dev = Parse(buffer, len);
                            // A later reply for the same IP replaces the earlier one, including
                            // replies heard on another interface.
                            if (dev != null) found[dev.Ip] = dev;
                        }
                        catch (SocketException) { /* receive timeout */ }
                    }
                }
                catch { }
                finally { if (sock != null) sock.Close(); }
            }
            return new List<DiscoveredDevice>(found.Values);
        }

        private static void TrySend(Socket sock, IPAddress dst)
        {
            try { sock.SendTo(Request, new IPEndPoint(dst, Port)); } catch { }
        }

        private static List<KeyValuePair<IPAddress, IPAddress>> LocalInterfaces()
        {
            var list = new List<KeyValuePair<IPAddress, IPAddress>>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var bcast = IPAddress.Broadcast;
                        try
                        {
                            var ip = addr.Address.GetAddressBytes();
                            var mask = addr.IPv4Mask.GetAddressBytes();
                            var b = new byte[4];
                            for (int i = 0; i < 4; i++) b[i] = (byte)(ip[i] | ~mask[i]);
                            bcast = new IPAddress(b);
                        }
                        catch { }
                        list.Add(new KeyValuePair<IPAddress, IPAddress>(addr.Address, bcast));
                    }
                }
            }
            catch { }
            return list;
        }

        private static DiscoveredDevice? Parse(byte[] d, int len)
        {
            // At least 49 bytes are needed because fields run up to byte 38: byte 4 flags DHCP,
            // bytes 5–20 hold the host name, 21–26 the MAC, 27–30 the IP, 31–34 the mask and 35–38
            // the gateway. Byte 2 must be 0x80.
            if (len < 49 || d[2] != 0x80) return null;
            var dev = new DiscoveredDevice();
            dev.Dhcp = d[4] != 0;
            dev.HostName = AsciiZ(d, 5, 16);
            // The MAC is written as six two-digit uppercase hex values joined by hyphens.
            dev.Mac = $"{d[21]:X2}-{d[22]:X2}-{d[23]:X2}-{d[24]:X2}-{d[25]:X2}-{d[26]:X2}";
            dev.Ip = $"{d[27]}.{d[28]}.{d[29]}.{d[30]}";
            dev.Mask = $"{d[31]}.{d[32]}.{d[33]}.{d[34]}";
            dev.Gateway = $"{d[35]}.{d[36]}.{d[37]}.{d[38]}";
            // The 16-byte model field at offset 49 is read only when the reply is at least 65
            // bytes long; otherwise it stays empty.
            dev.Model = len >= 65 ? AsciiZ(d, 49, 16) : "";
            return dev;
        }

        /// <summary>
        /// Reads a fixed-width field of up to max bytes, stops at the first zero byte and trims the
        /// text, so a field padded with zeros or spaces yields just its text.
        /// </summary>
        private static string AsciiZ(byte[] d, int offset, int max)
        {
            int end = 0;
            while (end < max && d[offset + end] != 0) end++;
            return Encoding.ASCII.GetString(d, offset, end).Trim();
        }
    }
}

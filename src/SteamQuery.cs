using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValhallaMenuCompanion
{
/// <summary>
/// One Steam A2S_INFO status query over UDP. Any failure (DNS, socket, timeout, an unreadable
/// reply) gives UNKNOWN rather than an exception.
/// </summary>
internal static class SteamQuery
{
    private static readonly byte[] InfoRequest = BuildInfoRequest();

    internal static QuerySnapshot Query(string address, int port, int timeoutMs)
    {
        try
        {
            IPAddress ip = Resolve(address);
            if (ip == null) return Unknown();
            using (var socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // A timeout of 0 would mean waiting forever.
                socket.ReceiveTimeout = Math.Max(1, timeoutMs);
                socket.SendTimeout = Math.Max(1, timeoutMs);
                // Connected, so only the server's own datagrams are received, and a closed port
                // shows up as a socket error instead of a full timeout where the OS reports it.
                socket.Connect(new IPEndPoint(ip, port));
                var buffer = new byte[4096];
                int length = Exchange(socket, InfoRequest, buffer);
                // Servers that guard against reflection attacks answer with a challenge first;
                // the same request is sent again with the challenge appended.
                if (length >= 9 && HasHeader(buffer, length) && buffer[4] == (byte)'A')
                {
                    var request = new byte[InfoRequest.Length + 4];
                    Buffer.BlockCopy(InfoRequest, 0, request, 0, InfoRequest.Length);
                    Buffer.BlockCopy(buffer, 5, request, InfoRequest.Length, 4);
                    length = Exchange(socket, request, buffer);
                }
                return ReadInfo(buffer, length) ?? Unknown();
            }
        }
        // Timeouts, refused ports and failed DNS lookups all arrive as SocketException.
        catch (SocketException) { return Unknown(); }
    }

    private static byte[] BuildInfoRequest()
    {
        // 0xFFFFFFFF, 'T', "Source Engine Query" and its terminating zero.
        byte[] text = Encoding.ASCII.GetBytes("TSource Engine Query\0");
        var request = new byte[4 + text.Length];
        for (int i = 0; i < 4; i++) request[i] = 0xFF;
        text.CopyTo(request, 4);
        return request;
    }

    private static QuerySnapshot Unknown() { return new QuerySnapshot("UNKNOWN", 0, 0, false); }

    private static IPAddress Resolve(string address)
    {
        IPAddress[] all = Dns.GetHostAddresses(address);
        // IPv4 first: servers are usually reached over it, and an IPv6 address may have no route.
        foreach (IPAddress ip in all)
            if (ip.AddressFamily == AddressFamily.InterNetwork) return ip;
        return all.Length > 0 ? all[0] : null;
    }

    private static int Exchange(Socket socket, byte[] request, byte[] buffer)
    {
        socket.Send(request);
        return socket.Receive(buffer);
    }

    // Single-packet replies start with 0xFFFFFFFF; split replies (0xFFFFFFFE) are not read.
    private static bool HasHeader(byte[] data, int length)
    {
        return length >= 5 && data[0] == 0xFF && data[1] == 0xFF && data[2] == 0xFF && data[3] == 0xFF;
    }

    /// <summary>
    /// The info reply: header, 'I', protocol, then name, map, folder and game as zero-terminated
    /// strings, a 2-byte app id, players and max players. Null when it is cut short.
    /// </summary>
    private static QuerySnapshot ReadInfo(byte[] data, int length)
    {
        if (!HasHeader(data, length) || data[4] != (byte)'I') return null;
        int at = 6;
        for (int field = 0; field < 4; field++)
        {
            int end = Array.IndexOf(data, (byte)0, at, Math.Max(0, length - at));
            if (end < 0) return null;
            at = end + 1;
        }
        if (at + 4 > length) return null;
        return new QuerySnapshot("ONLINE", data[at + 2], data[at + 3], true);
    }
}
}

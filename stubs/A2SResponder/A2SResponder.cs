// Stands in for a dedicated game server's Steam A2S_INFO status answer, for the plugin's SteamQuery to ask.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public class A2SResponder : IDisposable
{
    private const string RequestText = "TSource Engine Query\0";
    private readonly UdpClient udp;
    private readonly int players, max;
    private readonly string name;
    // One challenge for the responder's lifetime is enough for a stand-in: it only has to prove
    // the client echoes it back.
    private readonly byte[] challenge = RandomNumberGenerator.GetBytes(4);
    private Thread thread;
    private volatile bool disposed;

    public A2SResponder(int port, int players, int max, string name)
    {
        this.players = players;
        this.max = max;
        this.name = name ?? string.Empty;
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

    public void Start()
    {
        thread = new Thread(Serve) { IsBackground = true, Name = "A2SResponder" };
        thread.Start();
    }

    public void Dispose()
    {
        disposed = true;
        udp.Dispose();
    }

    private void Serve()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] request;
            try { request = udp.Receive(ref from); }
            catch (ObjectDisposedException) { return; }
            // A client that went away makes the next receive fail on some systems; keep serving.
            catch (SocketException) { if (disposed) return; continue; }
            byte[] reply = Answer(request);
            if (reply == null) continue;
            try { udp.Send(reply, reply.Length, from); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    private byte[] Answer(byte[] request)
    {
        int textLength = Encoding.ASCII.GetByteCount(RequestText);
        if (request.Length < 4 + textLength || !Header(request) ||
            Encoding.ASCII.GetString(request, 4, textLength) != RequestText) return null;
        int extra = request.Length - 4 - textLength;
        if (extra == 0) return Packet(new byte[] { (byte)'A' }, challenge);
        if (extra == 4 && request.AsSpan(4 + textLength).SequenceEqual(challenge)) return Info();
        return null;
    }

    private byte[] Info()
    {
        var body = new System.IO.MemoryStream();
        body.WriteByte((byte)'I');
        body.WriteByte(17);
        // The map, folder and game texts are fixed here, where a real server reports its own map
        // and game.
        foreach (string text in new[] { name, "Stand-in", "valheim", "Valheim" })
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Write(bytes, 0, bytes.Length);
            body.WriteByte(0);
        }
        body.Write(new byte[] { 0, 0 }, 0, 2);
        body.WriteByte((byte)players);
        body.WriteByte((byte)max);
        body.WriteByte(0);
        body.WriteByte((byte)'d');
        body.WriteByte((byte)'l');
        body.WriteByte(0);
        body.WriteByte(0);
        byte[] version = Encoding.ASCII.GetBytes("1.0.0.0\0");
        body.Write(version, 0, version.Length);
        return Packet(body.ToArray());
    }

    private static bool Header(byte[] data)
    {
        return data[0] == 0xFF && data[1] == 0xFF && data[2] == 0xFF && data[3] == 0xFF;
    }

    private static byte[] Packet(params byte[][] parts)
    {
        var packet = new System.IO.MemoryStream();
        packet.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);
        foreach (byte[] part in parts) packet.Write(part, 0, part.Length);
        return packet.ToArray();
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 2457;
        int players = args.Length > 1 ? int.Parse(args[1]) : 3;
        int max = args.Length > 2 ? int.Parse(args[2]) : 10;
        string name = args.Length > 3 ? args[3] : "Stand-in Server";
        using (var responder = new A2SResponder(port, players, max, name))
        {
            responder.Start();
            Console.WriteLine("A2S responder on 127.0.0.1:" + responder.Port + " (" + players + "/" + max + ")");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // Reading stdin to its end on a side thread; either that or Ctrl+C ends the program.
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();
        }
    }
}

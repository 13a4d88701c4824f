/*
 * Calls SteamQuery.Query directly against three loopback UDP endpoints: a full responder, a socket
 * that never answers and one that sends a cut-off reply. The tests fix the rule that any failure,
 * whether silence or a malformed reply, yields the UNKNOWN state with no player count. A full
 * reply must give ONLINE with its players and capacity.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class SteamQueryTests
{
    [Fact]
    public void ChallengeRoundTripGivesPlayerCount()
    {
        using (var responder = new A2SResponder(0, 3, 10, "Test Server"))
        {
            responder.Start();
            QuerySnapshot snapshot = SteamQuery.Query("127.0.0.1", responder.Port, 2000);
            Assert.Equal("ONLINE", snapshot.State);
            Assert.Equal(3, snapshot.Players);
            Assert.Equal(10, snapshot.Capacity);
            Assert.True(snapshot.HasPlayers);
        }
    }

    [Fact]
    public void NoReplyWithinTheTimeoutIsUnknown()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back from LocalEndPoint;
        // the socket stays open but never reads, so the query must give up after its 300 ms
        // timeout.
        using (var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            int port = ((IPEndPoint)silent.Client.LocalEndPoint).Port;
            QuerySnapshot snapshot = SteamQuery.Query("127.0.0.1", port, 300);
            Assert.Equal("UNKNOWN", snapshot.State);
            Assert.False(snapshot.HasPlayers);
        }
    }

    [Fact]
    public void TruncatedReplyIsUnknown()
    {
        using (var fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            int port = ((IPEndPoint)fake.Client.LocalEndPoint).Port;
            // An info reply cut off after the server name.
            byte[] reply = { 0xFF, 0xFF, 0xFF, 0xFF, (byte)'I', 17, (byte)'S', 0, (byte)'m' };
            // The thread answers a single datagram, sent back to whichever endpoint it came from;
            // Join then confirms that the query's packet really reached it.
            var answer = new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                fake.Receive(ref from);
                fake.Send(reply, reply.Length, from);
            });
            answer.Start();
            QuerySnapshot snapshot = SteamQuery.Query("127.0.0.1", port, 2000);
            Assert.Equal("UNKNOWN", snapshot.State);
            Assert.True(answer.Join(2000));
        }
    }
}
}

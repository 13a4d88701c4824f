/*
 * Checks that the JOIN SERVER button on the start screen shows the player count from a status
 * reply sent by a local responder, whose port is given to the plugin as QueryPort.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class ServerStatusTests
{
    [Fact]
    public void JoinButtonShowsTheServersPlayersFromItsStatusReply()
    {
        using var responder = new A2SResponder(0, 3, 10, "Stand-in Server");
        responder.Start();
        using var run = new GameRun()
            .Set("QuickConnect", "Enabled", "true").Set("QuickConnect", "ServerAddress", "127.0.0.1")
            .Set("QuickConnect", "ServerPort", "2456").Set("ServerStatus", "QueryPort", responder.Port.ToString())
            .Start();
        run.Do("click Start Game");

        // The query runs in the background: frames go on until its reply shows, for a few seconds at most.
        string shown = run.Do("show");
        // Sleep gives the background reply real time to arrive, while wait advances the game
        // clock; the loop ends at the first ONLINE or after 5000 ms, and the assert then reports
        // the last screen seen.
        for (var clock = Stopwatch.StartNew(); !shown.Contains("ONLINE") && clock.ElapsedMilliseconds < 5000; shown = run.Do("show"))
        {
            Thread.Sleep(50);
            run.Do("wait 0.1");
        }
        Assert.Contains("button: JOIN SERVER | ONLINE 3/10", shown);
    }
}
}

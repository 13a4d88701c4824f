/*
 * Sets a server address, port and password in the config and checks the rows of the character
 * screen. JOIN SERVER joins that server and passes the password to the handshake, while the game's
 * own actions move to PLAY LOCAL, NEW and REMOVE. A URL given as the address makes JOIN SERVER
 * start nothing and show a notice instead.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine.SceneManagement;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class QuickConnectTests
{
    /// <summary>
    /// This field is static because Harmony calls SeeHandshake as a static prefix, with no link to
    /// a test instance.
    /// </summary>
    private static string handshakePassword;

    // Runs after the plugin's own prefix: sees what the game's handshake reads.
    private static void SeeHandshake() { handshakePassword = FejdStartup.ServerPassword; }

    /// <summary>
    /// Each call builds a new run, which the caller starts and disposes.
    /// </summary>
    private static GameRun QuickConnect(string address) => new GameRun()
        .Set("QuickConnect", "Enabled", "true").Set("QuickConnect", "ServerAddress", address)
        .Set("QuickConnect", "ServerPort", "2456").Set("QuickConnect", "ServerPassword", "hunter2");

    private static string[] Captions(string shown) => shown.Split('\n').Select(l => l.Trim())
        .Where(l => l.StartsWith("button: ")).Select(l => l.Substring(8).Split(" | ")[0]).ToArray();

    [Fact]
    public void JoinServerJoinsTheConfiguredServerAndHandsOverItsPasswordOnce()
    {
        var harmony = new Harmony("tests.quickconnect.handshake");
        // Priority.Last runs this prefix after every other prefix on the method, so it sees the
        // password as the handshake reads it.
        harmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_ClientHandshake"),
            prefix: new HarmonyMethod(typeof(QuickConnectTests), nameof(SeeHandshake)) { priority = Priority.Last });
        try
        {
            using var run = QuickConnect("127.0.0.1").Start();
            run.Do("click Start Game");
            Assert.Equal(new[] { "JOIN SERVER", "PLAY LOCAL", "NEW", "REMOVE", "MANAGE SAVES", "BACK" }, Captions(run.Do("show")));

            // Reset so the value checked below can only come from this join.
            handshakePassword = null;
            string joined = run.Do("click JOIN SERVER");
            Assert.Contains("[game] joining 127.0.0.1:2456 as Ragnar", joined);
            Assert.Contains("[game] handshake: password supplied", joined);
            Assert.Equal("hunter2", handshakePassword);
            // After the handshake the password field is empty again, so the password is handed
            // over only once.
            Assert.Equal("", FejdStartup.ServerPassword ?? "");
            Assert.Equal("main", SceneManager.GetActiveScene().name);
        }
        finally
        {
            // Only patches made under this id are removed; other patches on the method stay in
            // place.
            harmony.UnpatchAll(harmony.Id);
        }
    }

    [Fact]
    public void InvalidAddressJoinsNothingWhileTheMovedGameActionsStillWork()
    {
        using var run = QuickConnect("http://my.server/").Start();
        run.Do("click Start Game");
        string clicked = run.Do("click JOIN SERVER");
        Assert.DoesNotContain("[game] joining", clicked);
        string shown = run.Do("show");
        Assert.Contains("CONNECTION NOT STARTED", shown);
        Assert.Contains("button: JOIN SERVER | NOT CONFIGURED", shown);
        run.Do("click CLOSE");

        // The game's Start, New and Remove actions went along to PLAY LOCAL, NEW and REMOVE.
        Assert.Contains("[game] world selection opened for Ragnar", run.Do("click PLAY LOCAL"));
        Assert.Contains("[game] character creation opened", run.Do("click NEW"));
        Assert.Contains("[game] remove Ragnar? dialog opened", run.Do("click REMOVE"));
        // The failed join left the game on its start scene.
        Assert.Equal("start", SceneManager.GetActiveScene().name);
    }
}
}

/*
 * Drives a started game through the rules dialog that sits between JOIN SERVER and an actual join,
 * using only text commands sent with Do and the screen read back with show. Both tests use the
 * RulesRun setup, which points quick connect at a loopback address and writes a rules file the
 * plugin must page and have accepted. A join counts only when the game logs a joining line.
 */
using System.IO;
using System.Linq;
using StandInGame;
using UnityEngine.SceneManagement;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class RulesTests
{
    // 18 short lines at 6 lines a page (scale 1 keeps the page size as asked): three pages.
    private static GameRun RulesRun() => new GameRun()
        .Set("QuickConnect", "Enabled", "true").Set("QuickConnect", "ServerAddress", "127.0.0.1")
        .Set("QuickConnect", "ServerPort", "2456")
        .Set("Rules", "Enabled", "true").Set("Rules", "RequireAcceptance", "true")
        .Set("Rules", "LinesPerPage", "6").Set("Rules", "NativeDialogScale", "1")
        .Write("rules.txt", string.Join("\n", Enumerable.Range(1, 18).Select(i => "Rule " + i + ": be kind.")));

    [Fact]
    public void AgreeingOnTheLastPageJoinsAndLaterJoinsSkipTheRules()
    {
        using var run = RulesRun().Start();
        run.Do("click Start Game");
        // The first click on JOIN SERVER must only open the dialog; a joining line here would mean
        // the acceptance gate was skipped.
        Assert.DoesNotContain("[game] joining", run.Do("click JOIN SERVER"));
        Assert.Contains("SERVER RULES (1/3)", run.Do("show"));
        run.Do("click NEXT PAGE");
        Assert.Contains("SERVER RULES (2/3)", run.Do("show"));
        run.Do("click NEXT PAGE");
        string last = run.Do("show");
        Assert.Contains("SERVER RULES (3/3)", last);
        Assert.Contains("Rule 18: be kind.", last);

        // The output of two further frames is added to the click's output, so a join that is
        // logged just after the click is still caught.
        string joined = run.Do("click AGREE & JOIN") + run.Do("frames 2");
        Assert.Contains("[game] joining 127.0.0.1:2456 as Ragnar", joined);
        Assert.Equal("main", SceneManager.GetActiveScene().name);

        // The game starts again in the same folder: the acceptance is remembered.
        run.Host.Dispose();
        // Only the folder carries over to the new host, so a skipped dialog shows that the
        // acceptance was kept there.
        run.Host = Host.Start(run.Folder);
        run.Do("click Start Game");
        Assert.Contains("[game] joining 127.0.0.1:2456 as Ragnar", run.Do("click JOIN SERVER"));
        Assert.DoesNotContain("SERVER RULES", run.Do("show"));
    }

    [Fact]
    public void DeclineOrMissingRulesJoinNothing()
    {
        using var run = RulesRun().Start();
        run.Do("click Start Game");
        run.Do("click JOIN SERVER");
        string declined = run.Do("click DECLINE") + run.Do("frames 3");
        Assert.DoesNotContain("[game] joining", declined);
        Assert.DoesNotContain("SERVER RULES", run.Do("show"));

        // With the file gone, the same button shows an unavailable notice, and the scene staying
        // on start proves no join went ahead.
        File.Delete(run.Data("rules.txt"));
        Assert.DoesNotContain("[game] joining", run.Do("click JOIN SERVER") + run.Do("frames 3"));
        Assert.Contains("SERVER RULES UNAVAILABLE", run.Do("show"));
        Assert.Equal("start", SceneManager.GetActiveScene().name);
    }
}
}

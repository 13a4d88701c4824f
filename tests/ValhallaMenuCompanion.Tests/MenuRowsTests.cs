/*
 * Starts games with menu settings in place and reads the title menu's rows back from the show
 * listing. It checks which rows are hidden, replaced or added, the order of the rows at the
 * bottom, and what a click on the Discord and support rows opens.
 */
using System.Linq;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class MenuRowsTests
{
    // The title menu's rows as `show` lists them, top to bottom.
    private static string[] Rows(GameRun run) =>
        run.Do("show").Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("button: "))
            .Select(l => l.Substring(8)).ToArray();

    [Fact]
    public void DiscordRulesAndQuitComeLastWithHiddenRowsGone()
    {
        using var run = new GameRun()
            .Set("MainMenu", "HiddenRows", "Credits").Set("MainMenu", "HideMenuLook", "true")
            .Set("Discord", "Enabled", "true").Set("Discord", "URL", "https://discord.gg/abc123")
            .Set("Discord", "ReplaceOtherDiscordRows", "true")
            .Set("Rules", "Enabled", "true").Set("Rules", "ShowViewRulesButton", "true")
            .Write("rules.txt", "Be nice.\n").Start();

        string[] rows = Rows(run);
        Assert.DoesNotContain("Credits", rows);
        Assert.DoesNotContain("Menu Look", rows);
        // SeneaL's own Discord row (subtitled SeneaL UI) is replaced: one Discord row is left.
        Assert.Single(rows, r => r.Contains("Discord"));
        // The added rows sit just above Quit, with Discord before Server Rules.
        Assert.Equal(new[] { "Discord", "Server Rules", "Quit" }, rows.Skip(rows.Length - 3));
        Assert.DoesNotContain("SeneaL UI", run.Do("show"));

        Assert.Contains("[browser] opened https://discord.gg/abc123", run.Do("click Discord"));
    }

    [Fact]
    public void HttpDiscordAddsNoRowAndSupportAsksBeforeOpening()
    {
        using var run = new GameRun()
            .Set("Discord", "Enabled", "true").Set("Discord", "URL", "http://discord.gg/abc123")
            .Set("Discord", "ReplaceOtherDiscordRows", "true")
            .Set("Support", "Enabled", "true").Set("Support", "URL", "https://ko-fi.com/example")
            .Set("Support", "ButtonText", "Donate").Set("Support", "Description", "Keeps the lights on.")
            .Set("Support", "ConfirmBeforeOpen", "true").Start();

        // Only SeneaL's own Discord row is there, still standing as it is not replaced.
        string[] rows = Rows(run);
        // The http link is refused, so no Discord row is added and the refusal goes to the log.
        Assert.Single(rows, r => r == "Discord");
        Assert.Contains("Discord URL is not an https:// link", run.Log);
        Assert.Equal(new[] { "Donate", "Quit" }, rows.Skip(rows.Length - 2));

        // With ConfirmBeforeOpen set, the click only opens a dialog showing the description. The
        // link opens from the dialog's OPEN button.
        Assert.DoesNotContain("[browser] opened", run.Do("click Donate"));
        string dialog = run.Do("show");
        Assert.Contains("Keeps the lights on.", dialog);
        Assert.Contains("button: CANCEL", dialog);
        Assert.Contains("[browser] opened https://ko-fi.com/example", run.Do("click OPEN"));
    }
}
}

/*
 * Runs a join with two custom screens, a tips file and captions, and checks the picture, its
 * caption and the tip. It then switches the feature off and checks that the next join shows the
 * game's own background and leaves the game's tip list unchanged.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class LoadingScreenTests
{
    [Fact]
    public void JoinShowsACustomImageCaptionAndTipUntilSwitchedOff()
    {
        using var run = new GameRun()
            .Png("loading_screens/alpha.png").Png("loading_screens/beta.png")
            .Write("loading_tips.txt", "# comment\nMind the trolls.\n")
            .Write("loading_screens/captions.txt", "alpha.png = The Black Forest\nbeta.png = The Plains\n")
            .Start();
        // One of the two images is picked, so the test reads which from the command output. If
        // that message is missing, the group value is empty and the later asserts fail.
        string file = Regex.Match(run.Do("loading join"), @"showing (\w+\.png)").Groups[1].Value;
        string shown = run.Do("show");
        Assert.Contains("image Background: ValhallaCompanion_LoadingScreen", shown);
        Assert.Equal(file, Hud.instance.m_loadingImage.sprite.texture.name);
        string caption = file == "alpha.png" ? "The Black Forest" : "The Plains";
        Assert.Contains("text: " + caption, shown);
        Assert.Contains("text: Mind the trolls.", shown);

        // Switched off, the next loading screen is the game's own again.
        run.Do("loading close");
        run.Do("set LoadingScreen.Enabled false");
        run.Do("loading join");
        shown = run.Do("show");
        Assert.Contains("image Background: loading_default", shown);
        Assert.DoesNotContain("Mind the trolls.", shown);
        Assert.DoesNotContain(caption, shown);
        // The game's own tip list must be non-empty and must not have taken in the custom tip, and
        // the shown tip must be whichever of its tips the game drew.
        Assert.NotEmpty(Hud.instance.m_loadingTips);
        Assert.Contains("text: " + Hud.instance.m_loadingTip.text, shown);
        Assert.DoesNotContain("Mind the trolls.", Hud.instance.m_loadingTips);
    }
}
}

using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class CinematicTests
{
    [Fact]
    public void IntroIsSkippedAndTheGalleryStillPlays()
    {
        using (var run = new GameRun().Start())
        {
            Assert.DoesNotContain("[game] cinematic playing", run.Host.StartOutput);
            Assert.Contains("Startup cinematic: skipped the automatic intro", run.Log);
            Assert.Contains("[game] cinematic playing: Intro", run.Do("click Cinematics"));
        }
        using (var run = new GameRun().Set("Startup", "SkipStartupCinematic", "false").Start())
            Assert.Contains("[game] cinematic playing: Intro", run.Host.StartOutput);
    }

    [Fact]
    public void PlayGuardHoldsBackOnlyTheStartupIntro()
    {
        using var run = new GameRun().Start();
        // The intro's own call, should the game reach it another way, is held back.
        Assert.False(CinematicsManager.Play(CinematicType.Intro, true));
        // In-world and gallery calls play.
        Assert.True(CinematicsManager.Play(CinematicType.Outro, true));
        Assert.True(CinematicsManager.Play(CinematicType.Intro, false));
        // With the plugin off the intro plays as before.
        run.Do("set General.Enabled false");
        Assert.True(CinematicsManager.Play(CinematicType.Intro, true));
    }
}
}

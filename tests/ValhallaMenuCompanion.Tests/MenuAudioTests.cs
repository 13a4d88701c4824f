using System.IO;
using UnityEngine;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class MenuAudioTests
{
    const string Menu = "audio: master=0.50 music=0.30 sfx=0.20";
    const string Saved = "audio: master=0.90 music=0.60 sfx=0.40";

    // The player's saved levels in the stand-in's PlayerPrefs file, menu levels in [MenuAudio].
    static GameRun Start(GameRun run)
    {
        File.WriteAllText(Path.Combine(run.Folder, "PlayerPrefs.txt"), "MasterVolume=0.9\nMusicVolume=0.6\nSfxVolume=0.4\n");
        return run.Set("MenuAudio", "Enabled", "true").Set("MenuAudio", "MasterVolume", "50")
            .Set("MenuAudio", "MusicVolume", "30").Set("MenuAudio", "EffectsVolume", "20").Start();
    }

    [Fact]
    public void MenuLevelsOnTheMenuAndSavedLevelsInTheWorld()
    {
        using var run = Start(new GameRun().Set("QuickConnect", "Enabled", "true")
            .Set("QuickConnect", "ServerAddress", "127.0.0.1").Set("ServerStatus", "Enabled", "false"));
        run.Do("frames 3");
        Assert.Contains(Menu, run.Do("show"));
        run.Do("click Start Game");
        Assert.Contains(Menu, run.Do("show"));

        Assert.Contains("[game] joining 127.0.0.1:2456", run.Do("click JOIN SERVER"));
        // The world scene loads at the end of that frame; its first frame gives the levels back.
        run.Do("frames 1");
        string world = run.Do("show");
        Assert.Contains("scene: main", world);
        Assert.Contains(Saved, world);
    }

    [Fact]
    public void SettingsPanelIsLeftAloneAndSwitchingOffGivesTheSavedLevelsBack()
    {
        using var run = Start(new GameRun());
        run.Do("frames 3");
        run.Do("click Settings");
        // The player moves the master slider while the game's settings are open.
        AudioListener.volume = 0.77f;
        run.Do("wait 1");
        Assert.Contains("master=0.77", run.Do("show"));
        run.Do("click Back");
        run.Do("wait 1");
        Assert.Contains(Menu, run.Do("show"));

        run.Do("set MenuAudio.Enabled false");
        Assert.Contains(Saved, run.Do("show"));
    }
}
}

/*
 * Checks what one plugin start and quit leave behind: a config file with every section, the
 * example data files, the set of hooked methods and the log lines. OurPatches lists every patched
 * method whose patch owners include the plugin's Harmony ID as sorted, distinct Type.Method names,
 * so it can be compared with a sorted expected list and be seen empty after quit. The other tests
 * cover upgrading a config written without Enabled keys, and turning the whole plugin off and on
 * while the game runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HarmonyLib;
using StandInGame;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class StartTests
{
    /// <summary>
    /// Must equal the ID the plugin patches under; with any other value OurPatches finds nothing
    /// and the hook checks fail.
    /// </summary>
    const string HarmonyId = "valhalla.menu.companion.patches";

    /// <summary>
    /// Distinct folds overloads together, since the name carries no parameter types.
    /// </summary>
    static string[] OurPatches() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(HarmonyId))
        .Select(m => m.DeclaringType.Name + "." + m.Name).Distinct().OrderBy(n => n).ToArray();

    [Fact]
    public void StartWritesEverySectionAppliesTheHooksAndLogsTheBuild()
    {
        using var run = new GameRun().Start();
        string cfg = File.ReadAllText(run.ConfigFile);
        // Headers are matched at line start and then sorted, so the order in which the plugin
        // writes sections does not matter.
        string[] sections = Regex.Matches(cfg, @"^\[(\w+)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value).OrderBy(s => s).ToArray();
        Assert.Equal(new[] { "Branding", "DeathlinkWindow", "Diagnostics", "Discord", "General", "LoadingScreen", "MainMenu",
            "MenuAudio", "MenuMusic", "QuickConnect", "Rules", "ServerStatus", "Startup", "Support", "Tooltips" }, sections);
        foreach (string example in new[] { "loading_tips.txt", "item_tooltips.txt", Path.Combine("loading_screens", "captions.txt") })
            Assert.True(File.Exists(run.Data(example)), example);

        // Every hook of the plugin whose target the game has is in place, and said so.
        Assert.Equal(new[] { "DeathChoiceUI.CreateStaticUIObjects", "DeathChoiceUI.SetChoiceList", "DeathChoiceUI.Show",
            "DeathChoiceUI.ShowForChange", "CinematicsManager.Play", "FejdStartup.ResetStartupMusic",
            "FejdStartup.ShowCharacterSelection", "FejdStartup.TryPlayIntroCinematic", "Hud.ShuffleTips",
            "ItemData.GetTooltip", "MainMenuView.Scan", "ZNet.RPC_ClientHandshake" }.OrderBy(n => n), OurPatches());
        string log = run.Log;
        Assert.Contains("Startup cinematic: hooked FejdStartup.TryPlayIntroCinematic", log);
        Assert.Contains("Loading screen: hooked Hud.ShuffleTips", log);
        Assert.Contains("Menu music: hooked FejdStartup.ResetStartupMusic", log);
        Assert.DoesNotContain("not applied", log);

        // The build ID is the start of the plugin DLL's SHA-256.
        byte[] dll = File.ReadAllBytes(Path.Combine(run.Folder, "BepInEx", "plugins", "ValhallaMenuCompanion.dll"));
        // The first four bytes of the hash give eight lowercase hex digits, which is the
        // 8-character pattern the log line is checked against below.
        string id = Convert.ToHexString(SHA256.HashData(dll), 0, 4).ToLowerInvariant();
        Assert.Matches(@"Valhalla Menu Companion v2\.0\.1 build [0-9a-f]{8}:", log);
        Assert.Contains("v2.0.1 build " + id + ":", log);

        // Closing the game runs OnDestroy: hooks gone, nothing warned.
        string quit = run.Do("quit");
        Assert.Contains("[game] closed", quit);
        Assert.Empty(OurPatches());
        Assert.DoesNotContain("[Warning", run.Log);
    }

    [Fact]
    public void ConfigFrom190SwitchesItsFeaturesOnOnce()
    {
        using var run = new GameRun()
            .Set("QuickConnect", "ServerAddress", "127.0.0.1").Set("QuickConnect", "ServerPort", "2456")
            .Set("Rules", "RequireAcceptance", "true")
            .Set("Discord", "URL", "https://discord.gg/abc123")
            .Set("ServerStatus", "Enabled", "false").Start();
        // No Enabled key is set for these features, and the log must name exactly the three whose
        // settings are filled in; ServerStatus is set off explicitly, so no status query runs.
        Assert.Contains("Config from 1.9.0 found: turned on QuickConnect, Rules, Discord (+ReplaceOtherDiscordRows)", run.Log);
        string menu = run.Do("show");
        // Only the plugin's own Discord row, then the rules row.
        Assert.Single(Regex.Matches(menu, "button: Discord"));
        Assert.Matches(@"button: Discord\r?\n\s*button: Server Rules", menu);
        run.Do("click Start Game");
        Assert.Contains("button: JOIN SERVER", run.Do("show"));

        // The Enabled keys are now written: the player's own choice holds on the next start.
        run.Do("set QuickConnect.Enabled false");
        run.Do("quit");
        run.Host = Host.Start(run.Folder);
        Assert.DoesNotContain("1.9.0", run.Host.StartOutput);
        run.Do("click Start Game");
        string screen = run.Do("show");
        Assert.Contains("button: START", screen);
        Assert.DoesNotContain("JOIN SERVER", screen);
    }

    [Fact]
    public void MasterSwitchReleasesAndRestores()
    {
        using var run = new GameRun().Png("logo.png").Set("Branding", "Enabled", "true")
            .Set("QuickConnect", "Enabled", "true").Set("QuickConnect", "ServerAddress", "127.0.0.1")
            .Set("ServerStatus", "Enabled", "false").Start();
        string title = run.Do("show");
        Assert.Contains("image LOGO: ValhallaCompanion_TitleLogo", title);
        Assert.DoesNotContain("LogoShadow", title);
        run.Do("click Start Game");
        Assert.Contains("button: JOIN SERVER", run.Do("show"));

        // With the master switch off, the game's own screens return: START instead of the plugin's
        // buttons, and the original logo together with its shadow.
        run.Do("set General.Enabled false");
        string screen = run.Do("show");
        Assert.Contains("button: START", screen);
        Assert.DoesNotContain("PLAY LOCAL", screen);
        run.Do("click BACK");
        title = run.Do("show");
        Assert.Contains("image LOGO: valheim_logo", title);
        Assert.Contains("image LogoShadow: valheim_logo_shadow", title);

        run.Do("set General.Enabled true");
        // Re-enabling is checked only after sixty frames, so the restore is not required in the
        // same frame as the setting change.
        run.Do("frames 60");
        Assert.Contains("image LOGO: ValhallaCompanion_TitleLogo", run.Do("show"));
        run.Do("click Start Game");
        Assert.Contains("button: JOIN SERVER", run.Do("show"));
    }
}
}

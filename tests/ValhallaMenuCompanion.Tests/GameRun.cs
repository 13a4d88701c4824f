/*
 * Builds the game folder a test plays in and removes it afterwards. The constructor copies the
 * plug-in DLLs from the test's output folder. Set, Write and Png stage settings and data files.
 * Start writes the staged settings as a config file and starts the host on the folder, and Do
 * passes commands to it. Settings staged after Start are not in the config file the host started
 * with, though data files can still be changed through Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StandInGame;

namespace ValhallaMenuCompanion.Tests
{
// One stand-in game in a fresh game folder with the three plug-ins installed, as the build installs
// them: settings and ValhallaMenu files are put in place before Start, then commands are typed.
internal sealed class GameRun : IDisposable
{
    internal const string OnePixelPng =
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
    private readonly Dictionary<string, List<string>> settings = new Dictionary<string, List<string>>();
    /// <summary>
    /// A fresh GUID in N form (32 hex digits, no dashes) gives every run its own folder under the
    /// temp path, so runs don't share files.
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "vmc-" + Guid.NewGuid().ToString("N"));
    internal Host Host;

    internal GameRun(bool deathlink = true)
    {
        string plugins = Path.Combine(Folder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        // File.Copy throws if a DLL is not next to the test assembly or is already in the folder.
        // Passing false leaves Deathlink.dll out.
        foreach (string dll in new[] { "ValhallaMenuCompanion.dll", "SeneaL.dll", "Deathlink.dll" })
            if (deathlink || dll != "Deathlink.dll")
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));
    }

    internal string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "valhalla.menu.companion.cfg");
    internal string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));

    internal GameRun Set(string section, string key, string value)
    {
        // Keys are appended in call order within their section, so setting a key twice writes both
        // lines.
        if (!settings.TryGetValue(section, out var lines)) settings[section] = lines = new List<string>();
        lines.Add(key + " = " + value);
        return this;
    }

    // A file under BepInEx/config/ValhallaMenu.
    internal string Data(string relative)
    {
        // Only the folders are created here; the file itself is left to the caller. A relative
        // path may include subfolders, such as loading_screens/alpha.png.
        string path = Path.Combine(Folder, "BepInEx", "config", "ValhallaMenu", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }

    internal GameRun Write(string relative, string text) { File.WriteAllText(Data(relative), text); return this; }

    internal GameRun Png(string relative) { File.WriteAllBytes(Data(relative), Convert.FromBase64String(OnePixelPng)); return this; }

    internal GameRun Start()
    {
        // With nothing set, no config file is written at all. Otherwise each section becomes a
        // [Section] header, its key = value lines and a blank line.
        if (settings.Count > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            var text = new StringBuilder();
            foreach (var section in settings)
                text.Append('[').Append(section.Key).Append("]\n").Append(string.Join("\n", section.Value)).Append("\n\n");
            File.WriteAllText(ConfigFile, text.ToString());
        }
        Host = Host.Start(Folder);
        return this;
    }

    internal string Do(string command) => Host.Do(command);

    public void Dispose()
    {
        // Host is null when Start was never called. Errors deleting the folder are swallowed, so a
        // file still held open doesn't fail the test.
        Host?.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
}

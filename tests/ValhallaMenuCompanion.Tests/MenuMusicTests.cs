using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class MenuMusicTests
{
    // A mono 16-bit PCM WAV of silence, 8000 samples a second.
    private static byte[] Wav(int seconds)
    {
        int bytes = 8000 * 2 * seconds;
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes); w.Write(new byte[bytes]);
        return wav.ToArray();
    }

    private static GameRun Songs(params (string name, byte[] data)[] files)
    {
        var run = new GameRun().Set("MenuMusic", "Enabled", "true").Set("MenuMusic", "Order", "Sequential");
        foreach (var (name, data) in files) File.WriteAllBytes(run.Data("menu_music/" + name), data);
        return run;
    }

    // Frames while the loads run on their worker threads, until the log says the line.
    private static void WaitFor(GameRun run, string line)
    {
        for (int i = 0; i < 300 && !run.Log.Contains(line); i++) { Thread.Sleep(10); run.Do("frames 1"); }
        Assert.Contains(line, run.Log);
    }

    [Fact]
    public void MenuPlaysTheFirstSongFromItsStartPointWithTheNextPreloaded()
    {
        using var run = Songs(("a.wav", Wav(4)), ("b.wav", Wav(6))).Write("menu_music/start_times.txt", "a = 0:02.5\n").Start();
        WaitFor(run, "Menu music: playing a.wav (4 s).");
        run.Do("frames 2");
        var playing = Regex.Match(run.Do("show"), @"music: ValhallaCompanion_MenuMusic len=4\.0s t=([0-9.]+)s");
        Assert.InRange(float.Parse(playing.Groups[1].Value, CultureInfo.InvariantCulture), 2.5f, 2.7f);

        // Time for the preload; no line says when it is in.
        for (int i = 0; i < 100; i++) { Thread.Sleep(10); run.Do("frames 1"); }

        // Back on the title screen the game resets its music: the preloaded song is there at once,
        // before any frame could load it.
        typeof(FejdStartup).GetMethod("ResetStartupMusic", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(FejdStartup.instance, null);
        Assert.Contains("Menu music: playing b.wav (6 s).", run.Log);
        Assert.Contains("music: ValhallaCompanion_MenuMusic len=6.0s t=0.0s", run.Do("show"));
    }

    [Fact]
    public void ASongThatDoesNotDecodeIsSkippedAndTheOtherPlays()
    {
        using var run = Songs(("a_broken.wav", Encoding.ASCII.GetBytes("not a wave file")), ("b.wav", Wav(3))).Start();
        WaitFor(run, "Menu music: playing b.wav (3 s).");
        Assert.Contains("Menu music: skipped a_broken.wav (Cannot decode audio).", run.Log);
        Assert.Contains("music: ValhallaCompanion_MenuMusic len=3.0s", run.Do("show"));
    }
}
}

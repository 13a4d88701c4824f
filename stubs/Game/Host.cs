// Stand-in for the game's executable with BepInEx in it: builds the start scene, starts the
// plug-ins from <game>/BepInEx/plugins, runs frames and plays the typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandInGame
{
    public sealed class Host : IDisposable
    {
        /// <summary>True once `quit` has closed the game.</summary>
        public bool Ended { get; private set; }
        /// <summary>What the start printed (BepInEx and plug-in logs, the game's own lines).</summary>
        public string StartOutput { get; private set; }

        public static Host Start(string gameFolder)
        {
            string root = Path.GetFullPath(gameFolder);
            var host = new Host();
            host.StartOutput = Capture(() =>
            {
                Engine.Reset();
                Engine.GameFolder = root;
                Paths.SetGameRoot(root);
                Directory.CreateDirectory(Paths.PluginPath);
                StartScene.Build();
                Chainloader.Start();
                // Frames pass only here and through the commands, so the scene stands still
                // between commands, unlike the running game, which keeps producing frames on its
                // own.
                Frames(3);
            });
            return host;
        }

        /// <summary>Runs one typed command; returns what it printed (also echoed to the console).</summary>
        public string Do(string commandLine) => Capture(() => Run((commandLine ?? "").Trim()));

        public void Dispose()
        {
            if (!Ended) Do("quit");
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame();
        }

        void Run(string line)
        {
            if (line.Length == 0) return;
            if (Ended) { Console.WriteLine("the game has closed"); return; }
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command.ToLowerInvariant())
            {
                case "frames": Frames(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                // Seconds become frames at a fixed 60 per second, unlike the game, whose frame
                // rate varies. The small epsilon stops floating-point error that lands just above
                // a whole number from adding one more frame.
                case "wait": Frames((int)Math.Ceiling(double.Parse(arg, CultureInfo.InvariantCulture) * 60 - 1e-6)); break;
                case "show": Show(); break;
                case "click": Click(arg); break;
                case "loading": Loading(arg); break;
                case "hover": Hover(arg); break;
                case "deathlink": Deathlink(); break;
                case "audio-reset": AudioSettings.RaiseConfigurationChanged(true); Frames(1); break;
                case "set": Set(arg); break;
                case "quit": Quit(); break;
                default: Console.WriteLine("unknown command " + command + " (frames, wait, show, click, loading, hover, deathlink, audio-reset, set, quit)"); break;
            }
        }

        // Active roots drawn bottom to top: canvases by sorting order, then in creation order.
        static IEnumerable<GameObject> Roots() =>
            Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(g => g.transform.parent == null)
                .OrderBy(g => g.GetComponent<Canvas>() is Canvas c && c != null ? c.sortingOrder : 0);

        // Visits what can be seen in hierarchy order: skips inactive objects and faded-out groups.
        // With reading order, siblings go top to bottom, then left to right (ties keep hierarchy order).
        static void Walk(Transform t, int depth, bool readingOrder, Func<GameObject, int, bool> visit)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0.01f) return;
            if (visit(go, depth)) depth++;
            IEnumerable<Transform> children = t.Cast<Transform>();
            if (readingOrder) children = children.OrderBy(c => -Math.Round(c.position.y)).ThenBy(c => Math.Round(c.position.x));
            foreach (Transform child in children.ToList()) Walk(child, depth, readingOrder, visit);
        }

        static Graphic Caption(Selectable s)
        {
            Graphic text = FirstText(s.transform);
            // A toggle's label often sits beside it in the same row.
            if (text == null && s is Toggle && s.transform.parent != null) text = FirstText(s.transform.parent);
            return text;
        }

        static Graphic FirstText(Transform t) => t.GetComponentsInChildren<Graphic>().FirstOrDefault(g => g is TMP_Text || g is Text);

        static string RawText(Graphic g) => g is TMP_Text tmp ? tmp.text : ((Text)g).text;

        // The lines a player reads: rich-text tags removed, blank lines dropped.
        static string[] Seen(Graphic g)
        {
            string text = g is TMP_Text tmp ? tmp.GetParsedText() : System.Text.RegularExpressions.Regex.Replace(((Text)g).text ?? "", "<[^<>\n]+>", "");
            return text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        static string Cut(string text)
        {
            text = text ?? "";
            int end = text.IndexOfAny(new[] { '<', '\n', '\r' });
            return (end < 0 ? text : text.Substring(0, end)).Trim();
        }

        void Show()
        {
            Console.WriteLine("scene: " + SceneManager.GetActiveScene().name);
            foreach (GameObject root in Roots())
            {
                var lines = new List<string>();
                var captions = new HashSet<Graphic>();
                Walk(root.transform, 1, true, (go, depth) =>
                {
                    string indent = new string(' ', depth * 2);
                    int before = lines.Count;
                    var s = go.GetComponent<Selectable>();
                    if ((s is Button || s is Toggle) && s.enabled)
                    {
                        Graphic caption = Caption(s);
                        if (caption != null) captions.Add(caption);
                        string kind = s is Toggle t ? (t.isOn ? "toggle [x]" : "toggle [ ]") : "button";
                        lines.Add(indent + kind + (s.interactable ? "" : " (disabled)") + ": " + (caption != null ? string.Join(" | ", Seen(caption)) : go.name));
                        // The button's face and the toggle's check mark say nothing more.
                        captions.Add(s.targetGraphic);
                        if (s is Toggle check) captions.Add(check.graphic);
                    }
                    foreach (Graphic g in go.GetComponents<Graphic>())
                    {
                        if (!g.enabled || g.color.a <= 0f || captions.Contains(g)) continue;
                        if (g is TMP_Text || g is Text) { string[] seen = Seen(g); if (seen.Length > 0) lines.Add(indent + "text: " + string.Join("\n" + indent + "      ", seen)); }
                        else if (g is Image image && image.sprite != null) lines.Add(indent + "image " + go.name + ": " + image.sprite.name + Tint(g.color));
                        else if (g is RawImage raw && raw.texture != null) lines.Add(indent + "raw image " + go.name + ": " + raw.texture.name + Tint(g.color));
                    }
                    return lines.Count > before;
                });
                if (lines.Count == 0) continue;
                Console.WriteLine(root.name);
                foreach (string line in lines) Console.WriteLine(line);
            }
            MusicMan man = MusicMan.instance;
            AudioSource music = man != null ? man.MusicSource : null;
            Console.WriteLine(music != null && music.isPlaying && music.clip != null
                ? FormattableString.Invariant($"music: {music.clip.name} len={music.clip.length:0.0}s t={music.time:0.0}s vol={music.volume:0.00}")
                : "music: none");
            Console.WriteLine(FormattableString.Invariant($"audio: master={AudioListener.volume:0.00} music={MusicMan.m_masterMusicVolume:0.00} sfx={AudioMan.GetSFXVolume():0.00}"));
        }

        static string Tint(Color c) => c == Color.white ? "" : FormattableString.Invariant($" tint=({c.r:0.00},{c.g:0.00},{c.b:0.00},{c.a:0.00})");

        // Presses the topmost visible button or toggle whose caption reads LABEL.
        void Click(string label)
        {
            // A caption match is enough here, with no pointer raycast, unlike a real click through
            // Unity's event system. A control covered by another object still receives the press,
            // and the match seen last, on the highest canvas, wins.
            Selectable hit = null;
            foreach (GameObject root in Roots())
                Walk(root.transform, 0, false, (go, depth) =>
                {
                    var s = go.GetComponent<Selectable>();
                    Graphic caption = (s is Button || s is Toggle) && s.enabled ? Caption(s) : null;
                    if (caption != null && (Cut(RawText(caption)).Equals(label, StringComparison.OrdinalIgnoreCase)
                        || (Seen(caption).FirstOrDefault() ?? "").Equals(label, StringComparison.OrdinalIgnoreCase))) hit = s;
                    return false;
                });
            if (hit == null) { Console.WriteLine("no button \"" + label + "\" on screen"); return; }
            if (hit is Button button) button.Press();
            else if (hit.isActiveAndEnabled && hit.interactable)
            {
                var toggle = (Toggle)hit;
                toggle.isOn = (toggle.group != null && !toggle.group.allowSwitchOff) || !toggle.isOn;
            }
            Frames(1);
        }

        void Loading(string kind)
        {
            switch (kind)
            {
                case "join": Game.instance.BeginSpawn(true); break;
                case "respawn": Game.instance.BeginSpawn(false); break;
                case "teleport": Game.instance.BeginTeleport(); break;
                case "close": Hud.instance.HideLoadingScreen(); break;
                default: Console.WriteLine("loading join|respawn|teleport|close"); return;
            }
            Frames(1);
        }

        void Hover(string name)
        {
            ItemDrop prefab = ItemDrop.FindPrefab(name);
            if (prefab == null) { Console.WriteLine("no item " + name); return; }
            Console.WriteLine("[tooltip " + prefab.name + "]");
            Console.WriteLine(ItemDrop.ItemData.GetTooltip(prefab.m_itemData, prefab.m_itemData.m_quality));
        }

        void Deathlink()
        {
            // Only a loaded Deathlink counts: the chainloader loads it from the plugins folder.
            Type ui = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Deathlink.Death.DeathChoices+DeathChoiceUI", false)).FirstOrDefault(t => t != null);
            if (ui == null) { Console.WriteLine("Deathlink is not installed"); return; }
            ui.GetMethod("Show", Type.EmptyTypes).Invoke(null, null);
            Frames(1);
        }

        // What a config manager does: the entry takes the typed value as its .cfg text.
        void Set(string arg)
        {
            int space = arg.IndexOf(' ');
            string name = space < 0 ? arg : arg.Substring(0, space);
            string value = space < 0 ? "" : arg.Substring(space + 1).Trim();
            int dot = name.IndexOf('.');
            if (dot > 0)
                foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToList())
                {
                    if (info.Instance == null) continue;
                    ConfigEntryBase entry;
                    try { entry = info.Instance.Config[name.Substring(0, dot), name.Substring(dot + 1)]; }
                    catch (KeyNotFoundException) { continue; }
                    entry.SetSerializedValue(value);
                    Console.WriteLine("set " + name + " = " + entry.GetSerializedValue());
                    Frames(1);
                    return;
                }
            Console.WriteLine("no setting " + name + " (set Section.Key VALUE)");
        }

        // The game closes: plug-ins are destroyed (dependants first), then the preferences saved.
        void Quit()
        {
            // Only plug-in components are destroyed and PlayerPrefs saved, unlike a real Unity
            // exit, which also raises the quit callbacks and tears down every other object in the
            // scene.
            foreach (BaseUnityPlugin plugin in Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsInactive.Include, FindObjectsSortMode.None).Reverse())
                Object.DestroyImmediate(plugin);
            PlayerPrefs.Save();
            Ended = true;
            Console.WriteLine("[game] closed");
        }

        static string Capture(Action action)
        {
            TextWriter real = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(new Tee(real, captured));
            try { action(); }
            catch (Exception e) { Console.WriteLine("error: " + ((e as System.Reflection.TargetInvocationException)?.InnerException ?? e).Message); }
            finally { Console.SetOut(real); }
            return captured.ToString();
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter first, second;
            public Tee(TextWriter first, TextWriter second) { this.first = first; this.second = second; }
            public override Encoding Encoding => first.Encoding;
            public override void Write(char value) { first.Write(value); second.Write(value); }
            public override void Write(string value) { first.Write(value); second.Write(value); }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Host host = Host.Start(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory()))
            {
                string line;
                while (!host.Ended && (line = Console.ReadLine()) != null)
                {
                    Console.WriteLine("> " + line);
                    host.Do(line);
                }
            }
        }
    }
}

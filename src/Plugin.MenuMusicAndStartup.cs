/*
 * Drives the audio of the title and character screens: it can hold the menu at its own master,
 * music and effects volumes and swap the game's "menu" music entry for songs from a folder, then
 * puts the player's settings and the original theme back. Songs flow from ReloadMenuMusicFiles
 * through PickNextSong and StartSongLoad into the LoadSong coroutine, which fills the
 * nextMusicClip slot; ApplyMenuSong moves that clip into playingMusicClip and the entry, and
 * UpdateMenuMusic seeks it to its start point once it plays. The next, playing and previous clip
 * slots, musicLoading and musicGeneration are shared by these methods; a load whose generation no
 * longer matches is thrown away. Nothing is preloaded until MenuMusicAfterStartup has run once.
 * Awake binds all config sections, subscribes to scene and audio-device events and applies the
 * Harmony patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each call either undoes the menu volumes (feature off or not on the menu) or, on the
        /// menu, waits out a short settle time, stays out of the game's settings panel, checks at
        /// most twice a second and writes the three volumes only when one of them has drifted from
        /// the configured value.
        /// </summary>
        private void UpdateMenuAudio()
        {
            if (!(pluginEnabled.Value && menuAudioEnabled.Value && OnMenu()))
            {
                // Resetting the counter makes every new visit to the menu wait again before
                // volumes are touched; the restore runs only if this code had changed them.
                menuAudioFrames = 0;
                if (menuAudioApplied) RestorePlayerAudio();
                return;
            }
            // The pre-increment lets the first two calls return; on the third call the counter
            // reaches 3 and the code goes on.
            if (++menuAudioFrames < 3) return;

            // The player may open Valheim's own audio settings on the menu.
            Settings settings = Settings.instance;
            if (settings != null && settings.isActiveAndEnabled) return;

            // Throttles to one check per half second of unscaled time, so a paused time scale does
            // not stop it: a check at 10.2 s allows the next at 10.7 s.
            if (Time.unscaledTime < nextMenuAudioCheck) return;
            nextMenuAudioCheck = Time.unscaledTime + 0.5f;

            // Config percentages become 0..1 levels, e.g. MusicVolume 70 gives 0.7.
            float master = Percent(menuMasterVolume.Value);
            float music = Percent(menuMusicLevel.Value);
            float sfx = Percent(menuSfxVolume.Value);
            // When all three already match within the tolerance nothing is written, so repeated
            // checks cost nothing while the menu is steady.
            if (menuAudioApplied && Near(AudioListener.volume, master)
                && Near(MusicMan.m_masterMusicVolume, music)
                && Near(AudioMan.GetSFXVolume(), sfx))
                return;

            try
            {
                AudioListener.volume = master;
                MusicMan.m_masterMusicVolume = music;
                AudioMan.SetSFXVolume(sfx);
                menuAudioApplied = true;
                // The info line is logged once per session, not on every reapply.
                if (!menuAudioLogged)
                {
                    menuAudioLogged = true;
                    Logger.LogInfo("Menu audio: menu volumes master " + menuMasterVolume.Value
                        + "%, music " + menuMusicLevel.Value + "%, effects " + menuSfxVolume.Value
                        + "% (players' own settings return when they leave the menu).");
                }
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Menu audio: could not set menu volumes: " + exc.Message);
                // Turning the setting off makes the next call take the early exit, which also
                // restores the player's volumes if they had been applied before.
                menuAudioEnabled.Value = false;
            }
        }

        /// <summary>
        /// Reads the player's stored volumes from the game's prefs, with 1 as the fallback for
        /// each.
        /// </summary>
        private void RestorePlayerAudio()
        {
            // The flag is cleared before the writes, so a failing restore is logged once and not
            // retried on every frame.
            menuAudioApplied = false;
            try
            {
                AudioListener.volume = PlatformPrefs.GetFloat("MasterVolume", 1f);
                MusicMan.m_masterMusicVolume = PlatformPrefs.GetFloat("MusicVolume", 1f);
                AudioMan.SetSFXVolume(PlatformPrefs.GetFloat("SfxVolume", 1f));
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Menu audio: could not restore the player's volumes: " + exc.Message);
            }
        }

        private static float Percent(int value)
        {
            // Out-of-range input is clamped: 150 gives 1 and -5 gives 0.
            return Mathf.Clamp01(value / 100f);
        }

        private static bool Near(float a, float b)
        {
            // A tolerance of 0.01 is one percent step, so float rounding by the audio system does
            // not trigger constant rewrites.
            return Mathf.Abs(a - b) < 0.01f;
        }

        // ------------------------------------------------------------------
        //  Custom main-menu music
        // ------------------------------------------------------------------

        private void BindMenuMusicConfig()
        {
            // Binds the custom menu music settings; Volume is limited to 0..200 by its acceptable
            // range.
            menuMusicEnabled = Config.Bind("MenuMusic", "Enabled", false,
                "Play your own music on the main menu (and character screen) instead of " +
                "Valheim's menu theme. In-game music is not changed. Put .ogg (best), .mp3 or .wav " +
                "files in Folder.");
            menuMusicFolder = Config.Bind("MenuMusic", "Folder", "menu_music",
                "Folder inside BepInEx/config/ValhallaMenu with the songs.");
            // Reuses the loading-screen image order enum, so only its Random and Sequential values
            // matter here.
            menuMusicOrder = Config.Bind("MenuMusic", "Order", ImageOrderMode.Random,
                "Random: shuffled, every song once before any repeats (even across restarts). " +
                "Sequential: file-name order. A new song is picked each time you reach the main menu.");
            menuMusicStartSeconds = Config.Bind("MenuMusic", "StartSeconds", 0f,
                "Start each song this many seconds in (0 = from the beginning). When the song ends " +
                "it loops from the very beginning. Per-song start points go in <Folder>/start_times.txt.");
            // The percentage later scales the entry's saved original volume in ApplyMenuSong
            // rather than an absolute level.
            menuMusicVolume = Config.Bind("MenuMusic", "Volume", 100,
                new ConfigDescription("Volume of your songs in percent of Valheim's menu music " +
                    "(the game's music slider still applies).",
                    new AcceptableValueRange<int>(0, 200)));
        }

        private void BindMenuAudioConfig()
        {
            // Off by default: it overrides the player's own volumes while the menu shows.
            menuAudioEnabled = Config.Bind("MenuAudio", "Enabled", false,
                "Play the main menu (and character screen) at the volumes below. Your own volume " +
                "settings come back as soon as you leave the menu, and nothing is changed while " +
                "Valheim's settings panel is open.");
            // The three menu volumes are bound as 0..100 percentages and turned into 0..1 levels
            // by Percent.
            menuMasterVolume = Config.Bind("MenuAudio", "MasterVolume", 100,
                new ConfigDescription("Overall volume on the menu in percent.",
                    new AcceptableValueRange<int>(0, 100)));
            menuMusicLevel = Config.Bind("MenuAudio", "MusicVolume", 70,
                new ConfigDescription("Music volume on the menu in percent ([MenuMusic] Volume " +
                    "still scales your own songs on top of this).",
                    new AcceptableValueRange<int>(0, 100)));
            menuSfxVolume = Config.Bind("MenuAudio", "EffectsVolume", 50,
                new ConfigDescription("Sound effects volume on the menu in percent (button clicks " +
                    "and other menu sounds).",
                    new AcceptableValueRange<int>(0, 100)));
        }

        /// <summary>
        /// Combines the master switch with the music switch; ReloadMenuMusicFiles checks only the
        /// music switch itself.
        /// </summary>
        private bool MenuMusicOn { get { return pluginEnabled.Value && menuMusicEnabled.Value; } }

        /// <summary>
        /// Rebuilds the song list from the folder, keeping recognised audio files that have not
        /// failed before, and reparses start_times.txt only when its path, write time or size
        /// changed; it ends by trying to preload a song even if the scan failed.
        /// </summary>
        private void ReloadMenuMusicFiles()
        {
            if (!menuMusicEnabled.Value) return;
            try
            {
                // GetFileName keeps only the last path part of the setting, so the folder always
                // sits directly in the data folder: "songs/menu" becomes "songs/menu" → "menu".
                string folder = Path.Combine(dataFolder, Path.GetFileName(menuMusicFolder.Value ?? "menu_music"));
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                List<string> found = new List<string>();
                foreach (string path in Directory.GetFiles(folder))
                {
                    // Files that failed to load once stay in the broken set and are never listed
                    // again this session.
                    if (MusicType(path) != AudioType.UNKNOWN && !brokenMusicFiles.Contains(path))
                        found.Add(path);
                }
                // Sorting gives the file-name order used by Sequential and lets SameFiles compare
                // the lists position by position.
                found.Sort(StringComparer.OrdinalIgnoreCase);
                if (!SameFiles(found, menuMusicFiles))
                {
                    menuMusicFiles.Clear();
                    menuMusicFiles.AddRange(found);
                    // An index of -1 makes the next sequential pick land on the first file of the
                    // new list.
                    menuMusicSequentialIndex = -1;
                }
                // Logging keys on folder and count, so the song count is reported only when one of
                // them changes.
                string report = folder + "|" + found.Count;
                if (report != lastMusicFolderReport)
                {
                    lastMusicFolderReport = report;
                    Logger.LogInfo("Menu music: " + found.Count + " song(s) in " + folder + ".");
                }

                // start_times.txt next to the songs (reloaded when it changes).
                string timesPath = Path.Combine(folder, "start_times.txt");
                // A missing start_times.txt is created from the template so the player has a file
                // to edit.
                if (!File.Exists(timesPath))
                    File.WriteAllText(timesPath, MusicStartTimes.Template);
                FileInfo timesInfo = new FileInfo(timesPath);
                if (loadedMusicTimesPath != timesPath || loadedMusicTimesUtc != timesInfo.LastWriteTimeUtc
                    || loadedMusicTimesLength != timesInfo.Length)
                {
                    // Files of 256 KiB or more are skipped without storing their fingerprint, so
                    // they are checked again on every reload and the old start points stay in use.
                    if (timesInfo.Length < 256 * 1024)
                    {
                        loadedMusicTimesPath = timesPath;
                        loadedMusicTimesUtc = timesInfo.LastWriteTimeUtc;
                        loadedMusicTimesLength = timesInfo.Length;
                        List<string> errors = new List<string>();
                        // The parsed table replaces the previous one as a whole; each parse error
                        // is logged as its own warning.
                        menuMusicStarts = MusicStartTimes.Parse(File.ReadAllText(timesPath), errors);
                        foreach (string e in errors) Logger.LogWarning("Menu music start_times.txt: " + e);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Menu music: folder scan failed: " + exc.Message);
            }
            PreloadNextSong();
        }

        private static bool SameFiles(List<string> a, List<string> b)
        {
            // Both lists are sorted the same way, so equal lists match position by position. The
            // paths compare exactly, so a file renamed only in case counts as a change.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }

        private static AudioType MusicType(string path)
        {
            // A null path becomes an empty extension and ends up as UNKNOWN; the match ignores
            // case, so ".OGG" counts as Ogg Vorbis.
            switch (Path.GetExtension(path ?? string.Empty).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                case ".wav": return AudioType.WAV;
                default: return AudioType.UNKNOWN;
            }
        }

        /// <summary>Next song; "Random" shuffles once through every song (the
        /// remembered remaining-deck keeps it across restarts too).</summary>
        private string PickNextSong()
        {
            // With no songs there is nothing to pick and null is returned.
            int count = menuMusicFiles.Count;
            if (count == 0) return null;
            if (menuMusicOrder.Value == ImageOrderMode.Sequential)
            {
                // Steps through the sorted list and wraps: with 3 files the index runs -1 → 0, 1,
                // 2, 0.
                menuMusicSequentialIndex = (menuMusicSequentialIndex + 1) % count;
                return menuMusicFiles[menuMusicSequentialIndex];
            }
            LoadDecksOnce();
            LoadingSets.ShuffleDeck deck;
            // The shuffle deck lives in the shared loadingDecks table under its own key and is
            // created on first use.
            if (!loadingDecks.TryGetValue("menu_music", out deck))
                loadingDecks["menu_music"] = deck = new LoadingSets.ShuffleDeck();
            List<string> names = new List<string>(count);
            // The deck gets bare file names, not full paths, and returns an index into this list,
            // which lines up with menuMusicFiles.
            foreach (string f in menuMusicFiles) names.Add(Path.GetFileName(f));
            int pick = deck.Next(names, loadingRandom);
            // Saving after every pick keeps the remaining deck across restarts, so a restart does
            // not repeat songs early.
            SaveDecks();
            // A negative index from the deck means nothing was picked.
            return pick < 0 ? null : menuMusicFiles[pick];
        }

        // ------------------------------------------------------------------
        //  Audio loading (version-tolerant)
        // ------------------------------------------------------------------

        private void PreloadNextSong()
        {
            // Before MenuMusicAfterStartup has run once no song is loaded at all.
            if (!musicStartupDone) return; // the first song waits for real startup
            // Only one load runs at a time and at most one finished clip waits in the next slot.
            if (!MenuMusicOn || musicLoading || nextMusicClip != null
                || menuMusicFiles.Count == 0 || shuttingDown) return;
            string path = PickNextSong();
            if (path == null) return;
            StartSongLoad(path);
        }

        private void StartSongLoad(string path)
        {
            // The flag is set before the coroutine starts so further PreloadNextSong calls in the
            // meantime do not begin a second load; the current generation travels with the load.
            musicLoading = true;
            StartCoroutine(LoadSong(path, musicGeneration));
        }

        /// <summary>Unity's audio system was shut down and rebuilt while the game
        /// was running (for example a changed output device). The loaded clips
        /// are reloaded once startup has finished.</summary>
        private void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            // Only marks the reset; the reload itself is done later by MenuMusicAfterStartup.
            audioResetPending = true;
        }

        /// <summary>
        /// The first call ends the startup wait, drops any reset flag raised during startup and
        /// preloads; later calls act only when an audio reset is pending and a clip is loaded or
        /// loading.
        /// </summary>
        private void MenuMusicAfterStartup()
        {
            if (!musicStartupDone)
            {
                musicStartupDone = true;
                audioResetPending = false;
                PreloadNextSong();
                return;
            }
            if (!audioResetPending) return;
            audioResetPending = false;
            if (playingMusicClip == null && nextMusicClip == null && !musicLoading) return;

            string resumePath = playingMusicPath;
            // Whether the menu was showing our song is worked out before ReleaseMenuMusic, which
            // clears menuMusicEntry.
            bool playMenu = OnMenu() && MenuMusicOn && menuMusicEntry != null;
            Logger.LogInfo("Menu music: Unity's audio system was restarted; reloading "
                + (resumePath != null ? Path.GetFileName(resumePath) : "the next song") + ".");
            // A higher generation makes any LoadSong still running discard its clip instead of
            // filling the next slot.
            musicGeneration++;
            musicLoading = false;
            ReleaseMenuMusic(); // the old engine instance's clips are already gone

            if (resumePath != null && MenuMusicOn)
            {
                // When the reloaded clip arrives on the menu, LoadSong applies it at once and
                // restarts the menu track.
                if (playMenu) musicApplyPending = true;
                // The same file is reloaded rather than a new pick, so the shuffle deck is not
                // advanced by the reset.
                StartSongLoad(resumePath);
            }
            else PreloadNextSong();
        }

        /// <summary>Returns true when a loader was found. The UnityWebRequest
        /// module is optional (a game could strip it): never reference its
        /// types directly from an assembly that is always present.</summary>
        private static bool ResolveAudioLoader()
        {
            // The lookup is cached once GetAudioClip has been found.
            if (getAudioClipMethod != null) return true;
            // Type.GetType with assembly-qualified names and throwOnError false returns null when
            // a module is not loaded.
            Type multiType = Type.GetType("UnityEngine.Networking.UnityWebRequestMultimedia, UnityEngine.UnityWebRequestAudioModule", false);
            Type handlerType = Type.GetType("UnityEngine.Networking.DownloadHandlerAudioClip, UnityEngine.UnityWebRequestAudioModule", false);
            Type requestType = Type.GetType("UnityEngine.Networking.UnityWebRequest, UnityEngine.UnityWebRequestModule", false);
            if (multiType == null || handlerType == null || requestType == null)
                return false;
            getAudioClipMethod = multiType.GetMethod("GetAudioClip",
                new Type[] { typeof(string), typeof(AudioType) });
            getContentMethod = handlerType.GetMethod("GetContent",
                BindingFlags.Public | BindingFlags.Static);
            sendRequestMethod = requestType.GetMethod("SendWebRequest", Type.EmptyTypes);
            downloadHandlerProp = requestType.GetProperty("downloadHandler");
            errorProp = requestType.GetProperty("error");
            return getAudioClipMethod != null && getContentMethod != null
                && sendRequestMethod != null && downloadHandlerProp != null && errorProp != null;
        }

        /// <summary>
        /// Loads one song through the web request API found by reflection, waits for it without
        /// blocking the frame, then either stores the clip as the next song or marks the file
        /// broken and tries another.
        /// </summary>
        private IEnumerator LoadSong(string path, int generation)
        {
            object request = null;
            AudioClip clip = null;
            string error = null;
            try
            {
                if (!ResolveAudioLoader())
                {
                    error = "Unity audio loader not found";
                }
                else
                {
                    request = getAudioClipMethod.Invoke(null,
                        new object[] { new Uri(path).AbsoluteUri, MusicType(path) });
                    // Stream long songs (Valheim's own music is streamed for the same reason).
                    object streamHandler = downloadHandlerProp.GetValue(request, null);
                    // The streaming property is looked up on the handler's runtime type and set
                    // only when it exists; otherwise the request goes on without it.
                    PropertyInfo streamProp = streamHandler == null ? null
                        : streamHandler.GetType().GetProperty("streamAudio");
                    if (streamProp != null) streamProp.SetValue(streamHandler, true, null);
                }
            }
            catch (Exception exc)
            {
                // Reflection calls wrap errors in a TargetInvocationException, so the inner
                // message is the useful one.
                error = (exc.InnerException ?? exc).Message;
            }
            if (request != null)
            {
                // The wait sits outside the try blocks because C# does not allow yield return
                // inside a try that has a catch clause.
                AsyncOperation async = sendRequestMethod.Invoke(request, null) as AsyncOperation;
                if (async != null)
                    yield return async;
                try
                {
                    // A null or empty error string counts as success; only then is the clip read
                    // from the handler.
                    error = errorProp.GetValue(request, null) as string;
                    if (string.IsNullOrEmpty(error))
                        clip = getContentMethod.Invoke(null, new object[] { request }) as AudioClip;
                }
                catch (Exception exc)
                {
                    error = (exc.InnerException ?? exc).Message;
                }
                try
                {
                    // The request is disposed in its own try so a dispose failure cannot hide the
                    // load result.
                    IDisposable disposable = request as IDisposable;
                    if (disposable != null) disposable.Dispose();
                }
                catch
                {
                }
            }

            // A stale load destroys its clip and leaves musicLoading alone, since
            // MenuMusicAfterStartup already reset it and may have started a newer load.
            if (generation != musicGeneration)
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
                yield break;
            }
            musicLoading = false;
            // A missing or zero-length clip marks the file broken and removes it, so it is never
            // picked again this session; PreloadNextSong then tries another file, and stops once
            // the list is empty.
            if (clip == null || clip.length <= 0f)
            {
                Logger.LogWarning("Menu music: skipped " + Path.GetFileName(path)
                    + " (" + (error ?? "not a playable song") + ").");
                brokenMusicFiles.Add(path);
                menuMusicFiles.Remove(path);
                if (clip != null) UnityEngine.Object.Destroy(clip);
                PreloadNextSong();
                yield break;
            }
            clip.name = "ValhallaCompanion_MenuMusic";
            nextMusicClip = clip;
            nextMusicPath = path;
            // Applying here covers the case where the menu asked for the song while it was still
            // loading.
            if (musicApplyPending && OnMenu() && MenuMusicOn)
            {
                musicApplyPending = false;
                if (ApplyMenuSong())
                {
                    // The game's own menu track started already: re-enter "menu"
                    // music so our clip is the one that plays.
                    MusicMan man = MusicMan.instance;
                    // Resetting and triggering "menu" again makes the music manager start the
                    // entry that now holds our clip.
                    if (man != null) { man.Reset(); man.TriggerMusic("menu"); }
                }
            }
        }

        /// <summary>
        /// Works through the static Instance: with menu music off it puts the original theme back,
        /// otherwise it hands over the ready song or, if none is ready, leaves a pending flag for
        /// LoadSong.
        /// </summary>
        private static void BeforeStartupMusic()
        {
            Plugin plugin = Instance;
            if (plugin == null) return;
            try
            {
                if (!plugin.MenuMusicOn)
                {
                    plugin.RestoreMenuMusicEntry();
                    return;
                }
                if (!plugin.ApplyMenuSong())
                    plugin.musicApplyPending = true; // the song is still loading
            }
            catch (Exception exc)
            {
                plugin.Logger.LogWarning("Menu music: could not set the menu song: " + exc.Message);
            }
        }

        /// <summary>Hands the next song to the game's "menu" music entry.
        /// Returns false while our own song is not in yet.</summary>
        private bool ApplyMenuSong()
        {
            // Without a ready clip a load is started and false tells the caller to wait.
            if (nextMusicClip == null) { PreloadNextSong(); return false; }
            MusicMan man = MusicMan.instance;
            MusicMan.NamedMusic entry = man == null ? null : FindMenuEntry(man);
            if (entry == null) return false;
            // The original clips, loop, resume and volume are saved only the first time this entry
            // object is seen, so later songs never get saved as the "original".
            if (entry != menuMusicEntry)
            {
                menuMusicEntry = entry;
                savedMenuClips = entry.m_clips;
                savedMenuLoop = entry.m_loop;
                savedMenuResume = entry.m_resume;
                savedMenuVolume = entry.m_volume;
            }
            // Clips rotate through three slots: the oldest is destroyed, the clip that was playing
            // becomes previous and stays alive one more round.
            if (previousMusicClip != null && previousMusicClip != nextMusicClip)
                UnityEngine.Object.Destroy(previousMusicClip);
            previousMusicClip = playingMusicClip;
            playingMusicClip = nextMusicClip;
            playingMusicPath = nextMusicPath;
            nextMusicClip = null;
            nextMusicPath = null;
            entry.m_clips = new AudioClip[] { playingMusicClip };
            entry.m_loop = true;
            entry.m_resume = false;
            // The entry volume scales the saved original: original 0.8 and Volume 150 give 0.8 ×
            // 150 / 100 = 1.2.
            entry.m_volume = savedMenuVolume * Mathf.Clamp(menuMusicVolume.Value, 0, 200) / 100f;
            // Clearing the flag lets UpdateMenuMusic seek the new song to its start point once.
            musicStartApplied = false;
            Logger.LogInfo("Menu music: playing " + Path.GetFileName(playingMusicPath)
                + " (" + playingMusicClip.length.ToString("0") + " s).");
            // The song after this one is buffered right away so the next menu visit needs no wait.
            PreloadNextSong();
            return true;
        }

        /// <summary>MusicMan's source, field looked up once.</summary>
        private static AudioSource MusicSourceRef(MusicMan man)
        {
            // The field is resolved only once; if that fails, the failure is logged once and start
            // points stay off for the session.
            if (!musicSourceResolved)
            {
                musicSourceResolved = true;
                try
                {
                    musicSourceRef = AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
                }
                catch (Exception exc)
                {
                    Instance?.Logger.LogWarning("Menu music: MusicMan.m_musicSource not found; "
                        + "start points disabled (" + exc.Message + ").");
                }
            }
            return musicSourceRef == null ? null : musicSourceRef(man);
        }

        private static MusicMan.NamedMusic FindMenuEntry(MusicMan man)
        {
            // Returns the first entry named "menu" in any letter case, or null when there is none.
            if (man.m_music == null) return null;
            foreach (MusicMan.NamedMusic entry in man.m_music)
                if (entry != null
                    && string.Equals(entry.m_name, "menu", StringComparison.OrdinalIgnoreCase))
                    return entry;
            return null;
        }

        /// <summary>Jumps to the start point once per song. Looping is handled by
        /// the entry itself (m_loop = true).</summary>
        private void UpdateMenuMusic()
        {
            // Waits until the music source really plays our clip, because seeking before playback
            // starts would have no effect on the song heard.
            if (musicStartApplied || playingMusicClip == null) return;
            MusicMan man = MusicMan.instance;
            AudioSource source = man != null ? MusicSourceRef(man) : null;
            if (source == null || source.clip != playingMusicClip || !source.isPlaying) return;
            musicStartApplied = true; // once per song, until Valheim replaces it
            // The start is the per-song value by file name, falling back to StartSeconds, then
            // limited by MusicStartTimes.Clamp against the clip length.
            float start = MusicStartTimes.Clamp(
                MusicStartTimes.For(menuMusicStarts, Path.GetFileName(playingMusicPath),
                    menuMusicStartSeconds.Value),
                playingMusicClip.length);
            // A start of 0 plays from the beginning and needs no seek.
            if (start > 0f)
            {
                try { source.time = start; }
                catch (Exception exc)
                {
                    Logger.LogWarning("Menu music: could not jump to " + start.ToString("0.#")
                        + " s: " + exc.Message);
                }
            }
        }

        /// <summary>Gives the game's "menu" entry back its original theme.</summary>
        private void RestoreMenuMusicEntry()
        {
            // Clearing the pending flag stops a later load from applying a song after the theme
            // was restored.
            musicApplyPending = false;
            if (menuMusicEntry != null)
            {
                // Only put it back if nothing (vanilla or another mod) replaced it
                // since we did - our exact clip or an empty slot.
                if (menuMusicEntry.m_clips != null && menuMusicEntry.m_clips.Length == 1
                    && (menuMusicEntry.m_clips[0] == playingMusicClip
                        || menuMusicEntry.m_clips[0] == null))
                {
                    menuMusicEntry.m_clips = savedMenuClips;
                    menuMusicEntry.m_loop = savedMenuLoop;
                    menuMusicEntry.m_resume = savedMenuResume;
                    menuMusicEntry.m_volume = savedMenuVolume;
                }
                // The reference is dropped either way, so the next ApplyMenuSong saves the entry's
                // settings afresh.
                menuMusicEntry = null;
            }
        }

        /// <summary>
        /// Restores the entry first, because that check compares the entry's clip with
        /// playingMusicClip, which must still be set; then it destroys all three clips and clears
        /// their slots.
        /// </summary>
        private void ReleaseMenuMusic()
        {
            RestoreMenuMusicEntry();
            if (nextMusicClip != null) UnityEngine.Object.Destroy(nextMusicClip);
            if (playingMusicClip != null) UnityEngine.Object.Destroy(playingMusicClip);
            if (previousMusicClip != null) UnityEngine.Object.Destroy(previousMusicClip);
            nextMusicClip = playingMusicClip = previousMusicClip = null;
            nextMusicPath = playingMusicPath = null;
        }

        private void ApplyPatches()
        {
            // The Harmony id is the plugin GUID plus ".patches".
            harmony = new Harmony(PluginGuid + ".patches");
            foreach (Type patchClass in PatchClasses)
            {
                // Each patch class is applied on its own, so one hook that fails to apply does not
                // keep the others from working.
                try { harmony.PatchAll(patchClass); }
                catch (Exception exc)
                {
                    Logger.LogWarning("Hook " + patchClass.Name + " not applied: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Both helpers do nothing while Instance is unset.
        /// </summary>
        private static void Log(string message) => Instance?.Logger.LogInfo(message);
        private static void Warn(string message) => Instance?.Logger.LogWarning(message);

        /// <summary>
        /// Sets Instance first, hooks scene and audio-device events, binds every config section,
        /// applies legacy settings, loads assets and patches, and logs a build id.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
            try
            {
                // activeSceneChanged fires only on later scene changes, so the current scene is
                // checked once by hand.
                OnActiveSceneChanged(default(Scene), SceneManager.GetActiveScene());
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Scene check at startup failed: " + exc.Message);
            }
            dataFolder = Path.Combine(Paths.ConfigPath, "ValhallaMenu");
            Directory.CreateDirectory(dataFolder);
            LegacyUpgrade legacy = default(LegacyUpgrade);
            try
            {
                // The raw config text is read before the Bind calls below, so detection sees the
                // file as it was before this run bound its entries.
                if (File.Exists(Config.ConfigFilePath))
                    legacy = LegacyUpgrade.Detect(File.ReadAllText(Config.ConfigFilePath));
            }
            catch (Exception exc) { Logger.LogWarning("Could not check the config for a 1.9.0 setup: " + exc.Message); }
            BindCoreConfig();
            BindLoadingScreenConfig();
            BindTooltipConfig();
            BindDeathlinkWindowConfig();
            BindMenuMusicConfig();
            BindMenuAudioConfig();
            // Runs after binding because it writes the bound config entries.
            ApplyLegacyUpgrade(legacy);
            // Stores the master switch's starting value for later comparison.
            previousEnabledSetting = pluginEnabled.Value;
            ReloadAssets();
            TrySubscribeBeforeCanvasRender();
            try { ApplyPatches(); }
            catch (Exception exc) { Logger.LogWarning("Harmony patch initialization failed: " + exc.Message); }
            Logger.LogInfo(PluginName + " v" + PluginVersion + " build " + BuildId()
                + ": native SeneaL rules, quick-connect, logo, server status, loading screens, item tooltips, Deathlink window.");
        }

        /// <summary>A config from 1.9.0: the features it had on are switched on
        /// in the new config so an existing setup keeps working.</summary>
        private void ApplyLegacyUpgrade(LegacyUpgrade upgrade)
        {
            // Switches on each feature the detected setup had in use and logs one line naming
            // them; with nothing detected it does nothing.
            if (!upgrade.Any) return;
            List<string> done = new List<string>();
            if (upgrade.QuickConnect) { quickConnectEnabled.Value = true; done.Add("QuickConnect"); }
            if (upgrade.Rules) { rulesFeatureEnabled.Value = true; done.Add("Rules"); }
            if (upgrade.Discord)
            {
                discordEnabled.Value = true;
                replaceOtherDiscordRows.Value = true;
                done.Add("Discord (+ReplaceOtherDiscordRows)");
            }
            Logger.LogInfo("Config from 1.9.0 found: turned on " + string.Join(", ", done.ToArray())
                + " so your server setup keeps working. This happens only once.");
        }

        // ------------------------------------------------------------------
        //  Configuration
        // ------------------------------------------------------------------

        private void BindCoreConfig()
        {
            // Binds the general, startup, title menu, join, support, status, branding and rules
            // settings; the ranges in the descriptions are not enforced by these Bind calls.
            pluginEnabled = Config.Bind("General", "Enabled", true,
                "Master switch for every companion feature. Changes are applied while the game is running; existing native SeneaL rows refresh on its next scan.");
            verboseDiagnostics = Config.Bind("Diagnostics", "VerboseLogs", false,
                "Enable detailed character-layout and logo-hierarchy logs when troubleshooting. Leave disabled for ordinary players.");
            skipStartupCinematic = Config.Bind("Startup", "SkipStartupCinematic", true,
                "Skip only the automatically played introduction when Valheim launches. The Cinematics gallery and in-world cinematics are unaffected.");
            hideMenuLook = Config.Bind("MainMenu", "HideMenuLook", false,
                "Hide the SeneaL UI Menu Look row from the title menu. This does not lock client-side layout settings or prevent changes through SeneaL settings/config files.");
            hiddenMenuRows = Config.Bind("MainMenu", "HiddenRows", "",
                "Title-menu rows to hide, separated by commas. 'Mod Config' hides every row with that caption; "
                + "'Discord/SeneaL UI' hides only the row whose small subtitle is SeneaL UI. "
                + "Only the title menu is affected; the other mods keep working. Leave empty to hide nothing.");

            quickConnectEnabled = Config.Bind("QuickConnect", "Enabled", false,
                "Turn the character screen's Start button into a one-click join for the server below, with a PLAY LOCAL button for local worlds. Needs ServerAddress. Off = the character screen is left as it is.");
            host = Config.Bind("QuickConnect", "ServerAddress", "",
                "Your server's IP or DNS hostname, without port or http://. Example: play.myserver.com");
            port = Config.Bind("QuickConnect", "ServerPort", 2456, "Steam dedicated server game port");
            password = Config.Bind("QuickConnect", "ServerPassword", "",
                "Server password in PLAINTEXT. Anyone who receives this config file can read it.");
            buttonTitle = Config.Bind("QuickConnect", "ButtonText", "JOIN SERVER", "Caption of the join button on the character screen.");

            discordEnabled = Config.Bind("Discord", "Enabled", false,
                "Add a Discord row to the title menu that opens URL.");
            replaceOtherDiscordRows = Config.Bind("Discord", "ReplaceOtherDiscordRows", false,
                "Remove the Discord rows other mods add to the title menu (e.g. Path of Valheim, SeneaL UI) so only your Discord row is shown. Applies only while this mod's Discord row is enabled.");
            discord = Config.Bind("Discord", "URL", "", "Your Discord invite link, starting with https:// (e.g. https://discord.gg/abc123).");
            supportEnabled = Config.Bind("Support", "Enabled", false,
                "Add a support row (Patreon, Ko-fi, ...) to the title menu.");
            supportTitle = Config.Bind("Support", "ButtonText", "SUPPORT THE SERVER",
                "Text of the support row and title of its dialog.");
            supportUrl = Config.Bind("Support", "URL", "",
                "Your support page link (Patreon, Ko-fi, ...), starting with https://.");
            supportDescription = Config.Bind("Support", "Description",
                "Help keep the server running. Contributions are optional.",
                "Shown in the support confirmation dialog.");
            supportAskBeforeOpen = Config.Bind("Support", "ConfirmBeforeOpen", true,
                "Ask before opening the support URL.");
            statusEnabled = Config.Bind("ServerStatus", "Enabled", true,
                "While QuickConnect is on: show the server's online status under the join button.");
            statusShowPlayers = Config.Bind("ServerStatus", "ShowPlayerCount", true,
                "Include current/max players if the Steam A2S_INFO response contains them.");
            statusBelowTitle = Config.Bind("ServerStatus", "BelowButtonText", true,
                "Show status as a small second line under the join button text. Set false to show it on the same line.");
            statusQueryPort = Config.Bind("ServerStatus", "QueryPort", 0,
                "UDP A2S_INFO query port. 0 means game port + 1; set explicitly for your host.");
            statusPollSeconds = Config.Bind("ServerStatus", "PollSeconds", 30,
                "Seconds between background status queries (minimum 15).");
            statusTimeoutMs = Config.Bind("ServerStatus", "TimeoutMs", 1800,
                "UDP query timeout in milliseconds (500 to 5000).");

            logoEnabled = Config.Bind("Branding", "Enabled", false,
                "Replace the Valheim title logo with LogoFile (put the PNG in BepInEx/config/ValhallaMenu first).");
            logoFilename = Config.Bind("Branding", "LogoFile", "logo.png",
                "Transparent PNG in BepInEx/config/ValhallaMenu.");

            rulesFeatureEnabled = Config.Bind("Rules", "Enabled", false,
                "Server rules feature. On: a Server Rules row on the title menu (ShowViewRulesButton) and, with QuickConnect, an agreement before the first join (RequireAcceptance). Off: no rules anywhere.");
            rulesRequireAcceptance = Config.Bind("Rules", "RequireAcceptance", true,
                "With Rules and QuickConnect on: players must agree to the rules before the first join (again after the rules change).");
            showRulesButton = Config.Bind("Rules", "ShowViewRulesButton", true,
                "With Rules on: add a Server Rules row to the title menu.");
            rulesFilename = Config.Bind("Rules", "File", "rules.txt", "Rules text file in BepInEx/config/ValhallaMenu.");
            rulesVersion = Config.Bind("Rules", "Version", "1", "Increase to make everyone agree again.");
            rulesLinesPerPage = Config.Bind("Rules", "LinesPerPage", 10,
                "Base number of wrapped lines per rules page (6-16).");
            rulesOptimizePageSpace = Config.Bind("Rules", "OptimizePageSpace", true,
                "Distribute the rules evenly across fewer, larger pages, using the available text height.");
            rulesNativeDialogScale = Config.Bind("Rules", "NativeDialogScale", 1.35f,
                "Maximum rules dialog scale (1.0-2.0). Width expands to allow readable lines; height fits the text plus title and buttons. Other dialogs are unaffected.");
        }

        /// <summary>
        /// The null checks let these helpers be used before the config has been bound, returning
        /// false then.
        /// </summary>
        private bool RulesFeatureOn => rulesFeatureEnabled != null && rulesFeatureEnabled.Value;
        private bool RulesRequired => RulesFeatureOn && rulesRequireAcceptance.Value;
        private bool RulesRowShown => RulesFeatureOn && showRulesButton.Value;
        private bool QuickConnectOn => quickConnectEnabled != null && quickConnectEnabled.Value;

        /// <summary>
        /// The build id is the first 4 bytes of the SHA-256 of the plugin's own assembly as 8
        /// lowercase hex digits, e.g. bytes 0A 1B 2C 3D give "0a1b2c3d"; any failure gives
        /// "unknown".
        /// </summary>
        private static string BuildId()
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(typeof(Plugin).Assembly.Location))
                    return BitConverter.ToString(sha.ComputeHash(stream), 0, 4).Replace("-", "").ToLowerInvariant();
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Counts as the menu only while a scene named with "start" is active and the start screen
        /// object exists.
        /// </summary>
        private bool OnMenu() => startSceneActive && FejdStartup.instance != null;

        private void OnActiveSceneChanged(Scene previous, Scene current)
        {
            string sceneName = current.IsValid() ? current.name : null;
            // The name test ignores case, so any scene whose name contains "start" counts; an
            // invalid scene counts as not the menu.
            startSceneActive = sceneName != null && sceneName.IndexOf("start", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

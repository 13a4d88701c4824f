/*
 * Patches Valheim, SeneaL UI and Deathlink through Harmony so the plugin can reorder the title
 * menu, skip the startup intro, restyle loading screens, menu music, tooltips and the Deathlink
 * window, and hand a Quick Connect password to the handshake. Each patch class checks its target
 * in Prepare, on the call that has no original method, and logs the result there. Returning false
 * makes Harmony skip that patch, so a missing member only turns that one feature off. The patch
 * bodies forward to static Plugin methods, which read the live Instance and its config entries on
 * every call. The static fields here are shared between those hooks: the tooltip maps, the
 * appending-argument index found at patch time and the pending password's expiry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Holds every line for each tooltip key. Keys ignore case, like the maps TooltipFile builds.
    /// </summary>
    private static Dictionary<string, List<string>> itemTooltipLines =
        new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers the line last shown for each key across hovers, for the Random lines mode.
    /// </summary>
    private static readonly TooltipRotation tooltipRotation = new TooltipRotation();
    private static readonly System.Random tooltipRandom = new System.Random();
    /// <summary>
    /// Holds each key's lines joined into one text. ItemTooltipPatch.Prepare logs its count when it
    /// hooks.
    /// </summary>
    private static Dictionary<string, string> itemTooltipText =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Position of the tooltip target's bool parameter named "appending", or -1 when there is none.
    /// It is set in ItemTooltipPatch.Prepare and indexes the call's __args.
    /// </summary>
    private static int tooltipAppendingArg = -1;
    private static readonly Type[] PatchClasses =
    {
        typeof(PasswordPatch), typeof(SeneaLMainMenuScanPatch), typeof(StartupIntroPatch),
        typeof(CinematicsPlayPatch), typeof(CharacterSelectionShownPatch), typeof(LoadingScreenSetupPatch),
        typeof(ItemTooltipPatch), typeof(DeathlinkWindowPatch), typeof(MenuMusicPatch)
    };
    /// <summary>
    /// PasswordPatch drops the pending password once UtcNow reaches this time. MinValue counts as
    /// already expired.
    /// </summary>
    private static DateTime pendingPasswordExpiryUtc = DateTime.MinValue;

    public enum CaptionCorner
    {
        TopLeft = 0,
        TopCenter = 1,
        TopRight = 2,
        BottomLeft = 3,
        BottomCenter = 4,
        BottomRight = 5
    }

    public enum ImageFitMode
    {
        Cover = 0,
        Fit = 1,
        Stretch = 2
    }

    public enum ImageOrderMode
    {
        Random = 0,
        Sequential = 1
    }

    public enum LoadingLogoMode
    {
        Keep = 0,
        Custom = 1,
        Hide = 2
    }

    public enum TipsModeSetting
    {
        Replace = 0,
        Append = 1,
        Off = 2
    }

    public enum TooltipLinesMode
    {
        All = 0,
        Random = 1
    }

    /// <summary>
    /// Mirrors the five fields read by name from SeneaL's row type. Rows the plugin adds itself
    /// leave Source and Tag null and Disabled false.
    /// </summary>
    private struct MenuEntry
    {
        public Button Source;
        public string Text;
        public string Tag;
        public Action Action;
        public bool Disabled;
    }

    private sealed class ButtonTextCache
    {
        public TMP_Text[] Tmp;
        public Text[] Legacy;
        public float RefreshAfter;
    }

    [HarmonyPatch]
    private static class SeneaLMainMenuScanPatch
    {
        /// <summary>
        /// Found once in Prepare and handed to Harmony by TargetMethod.
        /// </summary>
        private static MethodBase target;

        /// <summary>
        /// A null original means Harmony is asking whether to patch at all. False here leaves
        /// SeneaL's menu untouched.
        /// </summary>
        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            target = SeneaLCompatibility.MainMenuScan();
            if (target == null)
                Warn("SeneaL UI 1.2.8 MainMenuView.Scan unavailable; native menu integration disabled.");
            else
                Log("Patched SeneaL native MainMenuView.Scan for fixed Discord / Rules / Quit ordering.");
            return target != null;
        }

        internal static MethodBase TargetMethod() { return target; }

        [HarmonyPostfix]
        internal static void Postfix(object __instance) { AfterSeneaLScan(__instance); }
    }

    /// <summary>
    /// Runs after every SeneaL scan. An exception is logged here rather than thrown back into
    /// SeneaL's Scan.
    /// </summary>
    private static void AfterSeneaLScan(object view)
    {
        var p = Instance;
        if (p == null || view == null || p.pluginEnabled == null) return;
        // With the plugin off SeneaL's own rows stand as its scan built them.
        if (!p.pluginEnabled.Value)
        {
            if (p.menuBound) Log("Main menu: plugin off; SeneaL UI's own rows are left as scanned.");
            // Cleared so the arranged rows are logged again the next time the plugin is switched
            // on.
            p.menuBound = false;
            return;
        }
        try { p.ArrangeMenuRows(view); }
        catch (Exception ex) { Warn("Main menu: could not arrange the SeneaL rows: " + ex.Message); }
    }

    /// <summary>
    /// Reads the view's Entries list by reflection and splits off any Quit rows. It appends the
    /// plugin's Discord, Rules and Support rows, filters the result through HiddenRows, then writes
    /// the rows back and redraws.
    /// </summary>
    private void ArrangeMenuRows(object view)
    {
        var entriesField = view.GetType().GetField("Entries");
        var rows = entriesField == null ? null : entriesField.GetValue(view) as IList;
        // The row type comes from the list's generic argument. A non-generic list gives null and
        // takes the mismatch path below.
        var rowType = rows == null ? null : rows.GetType().GetGenericArguments().FirstOrDefault();
        // The order of these names fixes the indexes used later: 0 Source, 1 Text, 2 Tag, 3
        // Action, 4 Disabled.
        var fields = rowType == null ? null
            : new[] { "Source", "Text", "Tag", "Action", "Disabled" }.Select(n => rowType.GetField(n)).ToArray();
        var draw = view.GetType().GetMethod("Draw", Type.EmptyTypes);
        if (fields == null || fields.Any(f => f == null) || draw == null)
        {
            // Every later scan would fail the same way, so this is said once.
            if (!menuArrayMismatchLogged)
                Warn("Main menu: SeneaL UI's row model is not the expected one; its rows are left as they are.");
            menuArrayMismatchLogged = true;
            return;
        }
        // For example, Text "Mods" with Tag "seneal" gives "Mods/seneal", and a row without a tag
        // gives just "Mods".
        Func<MenuEntry, string> describe = e => e.Text + (string.IsNullOrEmpty(e.Tag) ? "" : "/" + e.Tag);
        var scanned = new List<MenuEntry>();
        // true.Equals counts a null or non-bool Disabled value as false.
        foreach (var row in rows)
            scanned.Add(new MenuEntry
            {
                Source = fields[0].GetValue(row) as Button,
                Text = fields[1].GetValue(row) as string,
                Tag = fields[2].GetValue(row) as string,
                Action = fields[3].GetValue(row) as Action,
                Disabled = true.Equals(fields[4].GetValue(row))
            });
        // Logged in HiddenRows' own "Label/tag" form, so users can copy the names from the log.
        if (!firstMenuModelInitialized)
            Log("Main menu: SeneaL rows " + string.Join(", ", scanned.Select(describe)) + ".");
        firstMenuModelInitialized = true;

        Uri discordUrl = null, supportLink = null;
        // discordUrl is only assigned when the link parses, and it is only used when ownDiscord is
        // true.
        bool ownDiscord = discordEnabled.Value && ReleaseConfigValidation.TryGetHttpsUrl(discord.Value, out discordUrl);
        if (discordEnabled.Value && !ownDiscord)
            Warn("Main menu: Discord URL is not an https:// link; no Discord row added.");
        bool ownSupport = supportEnabled.Value && ReleaseConfigValidation.TryGetHttpsUrl(supportUrl.Value, out supportLink);
        if (supportEnabled.Value && !ownSupport)
            Warn("Main menu: Support URL is not an https:// link; no support row added.");

        var kept = new List<MenuEntry>();
        var quit = new List<MenuEntry>();
        // Counts other Discord rows only while the plugin adds its own.
        int otherDiscord = 0;
        foreach (var e in scanned)
        {
            // Matching uses the normalized caption, not the raw Text.
            string label = NormalizeCharacterProbeCaption(e.Text);
            if (hideMenuLook.Value && label.Equals("Menu Look", StringComparison.OrdinalIgnoreCase))
            {
                if (!menuLookHideLogged) Log("Main menu: SeneaL UI's Menu Look row hidden (MainMenu.HideMenuLook).");
                menuLookHideLogged = true;
                continue;
            }
            if (ownDiscord && label.IndexOf("Discord", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                otherDiscord++;
                // With replacing off, the row falls through and is kept in its place.
                if (replaceOtherDiscordRows.Value) continue;
            }
            // Quit is held back so it stays the last row, after the plugin's own rows.
            if (label.Equals("Quit", StringComparison.OrdinalIgnoreCase)) quit.Add(e);
            else kept.Add(e);
        }
        if (otherDiscord > 0 && !discordDuplicateLogged)
        {
            discordDuplicateLogged = true;
            Log("Main menu: " + otherDiscord + " Discord row(s) of other mods " + (replaceOtherDiscordRows.Value
                ? "replaced by this plugin's." : "shown as well (Discord.ReplaceOtherDiscordRows hides them)."));
        }

        // Fixed order of the plugin's rows: Discord, Server Rules, Support, then Quit.
        if (ownDiscord)
            kept.Add(new MenuEntry { Text = "Discord", Action = () => Application.OpenURL(discordUrl.AbsoluteUri) });
        if (RulesRowShown)
            kept.Add(new MenuEntry { Text = "Server Rules", Action = ShowRulesForReading });
        if (ownSupport)
        {
            // A null title becomes an empty caption. For example, a 25-character title is added
            // but warned about once.
            string title = supportTitle.Value ?? "";
            // A long caption does not fit a menu row; the row is still added as written.
            if (title.Length > 24 && !supportOverflowLogged)
            {
                supportOverflowLogged = true;
                Warn("Main menu: Support.ButtonText is long for a title-menu row and may be cut off.");
            }
            // supportLink is set only when ownSupport is true, which is the only case where this
            // row exists.
            Action open = () => Application.OpenURL(supportLink.AbsoluteUri);
            kept.Add(new MenuEntry
            {
                Text = title,
                Action = () =>
                {
                    // Read on click, so a changed setting applies without a new scan.
                    if (supportAskBeforeOpen.Value && SeneaL.API.Dialogs.HasProvider)
                        SeneaL.API.Dialogs.Confirm(title, supportDescription.Value, open, null, "OPEN", "CANCEL");
                    else open();
                }
            });
        }
        // Several Quit rows would all end up last, in their scanned order.
        kept.AddRange(quit);

        // HiddenRows is parsed again only when its text changes.
        if (hiddenRowsParsed == null || hiddenRowsText != hiddenMenuRows.Value)
        {
            hiddenRowsText = hiddenMenuRows.Value;
            hiddenRowsParsed = MenuRowFilter.Parse(hiddenRowsText);
        }
        var shown = new List<MenuEntry>();
        var hidden = new List<string>();
        foreach (var e in kept)
        {
            // The plugin's own rows are in kept as well, so HiddenRows can hide them too.
            if (MenuRowFilter.Matches(hiddenRowsParsed, NormalizeCharacterProbeCaption(e.Text), e.Tag)) hidden.Add(describe(e));
            else shown.Add(e);
        }
        // Said again only when the set of hidden rows changes, not on every scan.
        string hiddenReport = string.Join(", ", hidden);
        // With nothing hidden on the first scan, "" equals the null-as-"" last report, so nothing
        // is logged. "none" appears only when a non-empty set becomes empty.
        if (hiddenReport != (lastHiddenRowsLogged ?? ""))
            Log("Main menu: hidden rows (MainMenu.HiddenRows): " + (hidden.Count == 0 ? "none" : hiddenReport) + ".");
        lastHiddenRowsLogged = hiddenReport;

        // New rows are built before Entries is touched, so a failure leaves SeneaL's rows in place.
        var built = new List<object>();
        foreach (var e in shown)
        {
            // CreateInstance needs a type that can be built without arguments. If it throws,
            // Entries is still untouched.
            var row = Activator.CreateInstance(rowType);
            fields[0].SetValue(row, e.Source);
            fields[1].SetValue(row, e.Text);
            fields[2].SetValue(row, e.Tag);
            fields[3].SetValue(row, e.Action);
            fields[4].SetValue(row, e.Disabled);
            built.Add(row);
        }
        // The same list object is refilled rather than replaced, then Draw renders the new rows.
        rows.Clear();
        foreach (var row in built) rows.Add(row);
        draw.Invoke(view, null);
        // The final row list is logged once per binding, not on every scan.
        if (!menuBound)
            Log("Main menu: rows " + string.Join(", ", shown.Select(describe)) + ".");
        menuBound = true;
    }

    [HarmonyPatch(typeof(FejdStartup), "TryPlayIntroCinematic")]
    private static class StartupIntroPatch
    {
        /// <summary>
        /// The return type must be an IEnumerator, because the prefix swaps in its own enumerator
        /// as the result.
        /// </summary>
        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            var method = AccessTools.Method(typeof(FejdStartup), "TryPlayIntroCinematic");
            bool ok = method != null && typeof(IEnumerator).IsAssignableFrom(method.ReturnType);
            if (ok)
                Log("Startup cinematic: hooked FejdStartup.TryPlayIntroCinematic; skip=" +
                    Instance?.skipStartupCinematic.Value);
            else
                Warn("Startup cinematic: TryPlayIntroCinematic hook unavailable.");
            return ok;
        }

        [HarmonyPrefix]
        internal static bool Prefix(ref IEnumerator __result)
        {
            // False skips the game's method. True lets it run unchanged.
            return BeforeStartupCinematic(ref __result);
        }
    }

    [HarmonyPatch]
    private static class CinematicsPlayPatch
    {
        /// <summary>
        /// Rebuilt on every Prepare, so a repeated patch pass does not add duplicates.
        /// </summary>
        private static readonly List<MethodBase> targets = new List<MethodBase>();

        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            targets.Clear();
            var type = AccessTools.TypeByName("CinematicsManager");
            if (type != null)
            {
                foreach (var method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    // Takes every static Play overload that returns bool and has two parameters,
                    // the first an enum. Each match gets the same prefix.
                    if (method.Name != "Play" || method.ReturnType != typeof(bool)) continue;
                    var args = method.GetParameters();
                    if (args.Length == 2 && args[0].ParameterType.IsEnum)
                        targets.Add(method);
                }
            }
            Log("Startup cinematic: intro-flag playback guard count=" + targets.Count);
            return targets.Count > 0;
        }

        internal static IEnumerable<MethodBase> TargetMethods() { return targets; }

        [HarmonyPrefix]
        internal static bool Prefix(object[] __args, ref bool __result)
        {
            return BeforeCinematicsPlay(__args, ref __result);
        }
    }

    /// <summary>
    /// False until the plugin instance and both config entries exist, so early calls let the game
    /// behave as normal.
    /// </summary>
    private static bool SkipStartupCinematicOn
    {
        get
        {
            var p = Instance;
            return p != null && p.pluginEnabled != null && p.pluginEnabled.Value
                   && p.skipStartupCinematic != null && p.skipStartupCinematic.Value;
        }
    }

    private static bool BeforeStartupCinematic(ref IEnumerator __result)
    {
        // With the setting or the plugin off the game plays its intro as before.
        if (!SkipStartupCinematicOn) return true;
        // An empty enumerator ends the game's coroutine on its first step, so the title screen
        // carries on as if the intro had finished.
        __result = Array.Empty<object>().GetEnumerator();
        // Instance is non-null here because SkipStartupCinematicOn was true. Both intro hooks
        // share this flag, so only the first block is logged.
        if (!Instance.startupIntroBlocked)
        {
            Instance.startupIntroBlocked = true;
            Log("Startup cinematic: skipped the automatic intro (Startup.SkipStartupCinematic).");
        }
        return false;
    }

    private static bool BeforeCinematicsPlay(object[] __args, ref bool __result)
    {
        // Only the startup call passes the Intro cinematic with the intro flag set. The gallery
        // passes false and in-world cinematics pass other values, so those always play.
        if (!SkipStartupCinematicOn || __args == null || __args.Length != 2
            || !(__args[0] is Enum) || __args[0].ToString() != "Intro"
            || !(__args[1] is bool) || !(bool)__args[1])
            return true;
        // The caller receives false as Play's result in place of the original's.
        __result = false;
        if (!Instance.startupIntroBlocked)
        {
            Instance.startupIntroBlocked = true;
            Log("Startup cinematic: intro-flag playback guard held back the automatic intro.");
        }
        return false;
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowCharacterSelection")]
    private static class CharacterSelectionShownPatch
    {
        internal static bool Prepare(MethodBase original)
        {
            // Fails without a warning when the method is absent.
            if (original != null) return true;
            bool ok = AccessTools.Method(typeof(FejdStartup), "ShowCharacterSelection") != null;
            if (ok) Log("Character menu: patched ShowCharacterSelection for immediate Play Local binding.");
            return ok;
        }

        [HarmonyPostfix]
        internal static void Postfix() { AfterCharacterSelectionShown(); }
    }

    [HarmonyPatch(typeof(Hud), "ShuffleTips")]
    private static class LoadingScreenSetupPatch
    {
        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            // All three members are required. Missing any one of them disables the whole
            // loading-screen feature.
            if (AccessTools.Method(typeof(Hud), "ShuffleTips") == null
                || AccessTools.Field(typeof(Hud), "m_loadingImage") == null
                || AccessTools.Field(typeof(Hud), "m_loadingTips") == null)
            {
                Warn("Loading screen: Hud.ShuffleTips / m_loadingImage / m_loadingTips not found in this Valheim build; custom loading screens disabled.");
                return false;
            }
            // Stored for later hooks as a side effect of Prepare. A missing field only warns and
            // the patch still applies.
            firstSpawnField = AccessTools.Field(typeof(Game), "m_firstSpawn");
            if (firstSpawnField == null)
                Warn("Loading screen: Game.m_firstSpawn not found; every loading screen counts as 'join'.");
            var p = Instance;
            // Counts come from the instance at patch time, and are 0 when it does not exist yet.
            Log("Loading screen: hooked Hud.ShuffleTips; images=" +
                (p == null ? 0 : p.loadingImageFiles.Count) + ", tips=" +
                (p == null ? 0 : p.customLoadingTips.Count) + ".");
            return true;
        }

        [HarmonyPrefix]
        internal static void Prefix(Hud __instance)
        {
            // Runs before every ShuffleTips call, ahead of the game's own tip and image setup.
            BeforeLoadingScreenSetup(__instance);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "ResetStartupMusic")]
    private static class MenuMusicPatch
    {
        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            // The hook needs the method and both MusicMan fields. Any one of them missing turns
            // the feature off.
            bool ok = AccessTools.Method(typeof(FejdStartup), "ResetStartupMusic") != null
                      && AccessTools.Field(typeof(MusicMan), "m_music") != null
                      && AccessTools.Field(typeof(MusicMan), "m_musicSource") != null;
            if (ok) Log("Menu music: hooked FejdStartup.ResetStartupMusic.");
            else Warn("Menu music: FejdStartup.ResetStartupMusic / MusicMan fields not found in this Valheim build; custom menu music disabled.");
            return ok;
        }

        [HarmonyPrefix]
        internal static void Prefix() { BeforeStartupMusic(); }
    }

    [HarmonyPatch]
    private static class ItemTooltipPatch
    {
        private static MethodBase target;

        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            MethodInfo best = null;
            // Keeps the static GetTooltip that returns string, takes ItemData first and has at
            // least two parameters. The overload with the most parameters wins, so with 2- and
            // 5-parameter versions the 5-parameter one is hooked. On a tie the first one found
            // stays.
            foreach (var m in typeof(ItemDrop.ItemData).GetMethods(
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (m.Name != "GetTooltip" || m.ReturnType != typeof(string)) continue;
                var ps = m.GetParameters();
                if (ps.Length < 2 || ps[0].ParameterType != typeof(ItemDrop.ItemData)) continue;
                if (best == null || ps.Length > best.GetParameters().Length) best = m;
            }
            target = best;
            if (best == null)
            {
                Warn("Tooltips: ItemDrop.ItemData.GetTooltip(ItemData, ...) not found in this Valheim build; custom item tooltips disabled.");
                return false;
            }
            // Stays -1 when the chosen overload has no bool parameter named "appending".
            tooltipAppendingArg = -1;
            var bestParameters = best.GetParameters();
            for (int i = 0; i < bestParameters.Length; i++)
                if (bestParameters[i].ParameterType == typeof(bool) && bestParameters[i].Name == "appending")
                    tooltipAppendingArg = i;
            Log("Tooltips: hooked ItemData.GetTooltip (" + bestParameters.Length + " args); entries=" +
                itemTooltipText.Count + ".");
            return true;
        }

        internal static MethodBase TargetMethod() { return target; }

        [HarmonyPostfix]
        internal static void Postfix(object[] __args, ref string __result)
        {
            // __args holds the call's arguments by position, which is what tooltipAppendingArg
            // indexes.
            AfterItemTooltip(__args, ref __result);
        }
    }

    /// <summary>
    /// An immutable record of one query result. Every field is set only by the constructor.
    /// </summary>
    private sealed class QueryCompletion
    {
        public readonly int Generation;
        public readonly int RequestId;
        public readonly string Target;
        public readonly QuerySnapshot Snapshot;
        public QueryCompletion(int generation, int requestId, string target, QuerySnapshot snapshot)
        {
            Generation = generation;
            RequestId = requestId;
            Target = target;
            Snapshot = snapshot;
        }
    }

    [HarmonyPatch]
    private static class DeathlinkWindowPatch
    {
        private static readonly List<MethodBase> targets = new List<MethodBase>();

        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            targets.Clear();
            Plugin p = Instance;
            // The restyle needs the plugin's logger, so no instance means no patch.
            if (p == null) return false;
            DeathlinkRestyle restyle = DeathlinkRestyle.TryCreate(p.Logger);
            if (restyle == null) return false;
            MethodInfo create = AccessTools.Method(restyle.UiType, "CreateStaticUIObjects");
            MethodInfo setList = AccessTools.Method(restyle.UiType, "SetChoiceList");
            MethodInfo show = AccessTools.Method(restyle.UiType, "Show");
            MethodInfo change = AccessTools.Method(restyle.UiType, "ShowForChange");
            // ShowForChange is optional, but the other three methods are all required.
            if (create == null || setList == null || show == null)
            {
                Warn("Deathlink window: DeathChoiceUI.CreateStaticUIObjects/SetChoiceList/Show not found in this Deathlink version; its window is left as it is.");
                return false;
            }
            targets.Add(create);
            targets.Add(setList);
            targets.Add(show);
            if (change != null) targets.Add(change);
            // Stored only after every required method is found, so a half-found window is never
            // restyled.
            p.deathlinkRestyle = restyle;
            Log("Deathlink window: hooked DeathChoiceUI (SeneaL layout " +
                (p.deathlinkWindowEnabled.Value ? "on" : "off") + ").");
            return true;
        }

        internal static IEnumerable<MethodBase> TargetMethods() { return targets; }

        [HarmonyPostfix]
        internal static void Postfix() { AfterDeathlinkWindowChange(); }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
    private static class PasswordPatch
    {
        /// <summary>
        /// Carries the password that was set before the handshake from the prefix to the finalizer
        /// through Harmony's __state.
        /// </summary>
        private sealed class Applied { public string Previous; }

        [HarmonyPrefix]
        private static void Prefix(out Applied __state)
        {
            __state = null;
            if (!PendingPasswordActive) return;

            // The password is dropped unused when the plugin is off, the time limit has passed, or
            // the configuration no longer matches it.
            if (Instance == null || Instance.pluginEnabled == null || !Instance.pluginEnabled.Value ||
                DateTime.UtcNow >= pendingPasswordExpiryUtc || !Instance.PendingPasswordMatchesConfiguration())
            {
                ClearPendingPassword();
                return;
            }

            try
            {
                string previous;
                // If reading works but setting fails, __state stays null, so nothing is restored
                // later.
                if (!TryGetServerPassword(out previous) || !TrySetServerPassword(PendingPassword))
                {
                    Instance?.Logger.LogWarning(
                        "Quick Connect: Valheim ServerPassword property unavailable; manual entry may be required.");
                    return;
                }
                __state = new Applied { Previous = previous };
                Instance?.Logger.LogInfo("Quick Connect: password handed to Valheim's native handshake (value not logged).");
            }
            catch (Exception ex)
            {
                Instance?.Logger.LogWarning("Automatic password entry failed: " + ex.Message);
            }
            finally
            {
                ClearPendingPassword();
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, Applied __state)
        {
            if (__state != null)
            {
                try
                {
                    TrySetServerPassword(__state.Previous);
                    Instance?.Logger.LogInfo("Quick Connect: handed-off password cleared after the handshake.");
                }
                catch (Exception ex)
                {
                    Instance?.Logger.LogWarning("Quick Connect: could not clear handed-off password: " + ex.Message);
                }
            }
            return __exception;
        }
    }
}
}

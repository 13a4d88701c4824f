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
    private static Dictionary<string, List<string>> itemTooltipLines =
        new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private static readonly TooltipRotation tooltipRotation = new TooltipRotation();
    private static readonly System.Random tooltipRandom = new System.Random();
    private static Dictionary<string, string> itemTooltipText =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays -1 unless the hooked GetTooltip overload has a bool parameter named "appending".
    /// Otherwise it is that parameter's index into the patch's __args.
    /// </summary>
    private static int tooltipAppendingArg = -1;
    private static readonly Type[] PatchClasses =
    {
        typeof(PasswordPatch), typeof(SeneaLMainMenuScanPatch), typeof(StartupIntroPatch),
        typeof(CinematicsPlayPatch), typeof(CharacterSelectionShownPatch), typeof(LoadingScreenSetupPatch),
        typeof(ItemTooltipPatch), typeof(DeathlinkWindowPatch), typeof(MenuMusicPatch)
    };
    /// <summary>
    /// MinValue means any pending password counts as already expired until an expiry is set.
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
        private static MethodBase target;

        internal static bool Prepare(MethodBase original)
        {
            // Harmony calls Prepare once with null before patching, then once per target. Only the
            // null call runs discovery; the per-target calls always agree.
            if (original != null) return true;
            target = SeneaLCompatibility.MainMenuScan();
            if (target == null)
                Warn("SeneaL UI 1.2.8 MainMenuView.Scan unavailable; native menu integration disabled.");
            else
                Log("Patched SeneaL native MainMenuView.Scan for fixed Discord / Rules / Quit ordering.");
            // Returning false makes Harmony skip this patch class.
            return target != null;
        }

        internal static MethodBase TargetMethod() { return target; }

        [HarmonyPostfix]
        internal static void Postfix(object __instance) { AfterSeneaLScan(__instance); }
    }

    [HarmonyPatch(typeof(FejdStartup), "TryPlayIntroCinematic")]
    private static class StartupIntroPatch
    {
        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            var method = AccessTools.Method(typeof(FejdStartup), "TryPlayIntroCinematic");
            // The prefix hands back its own IEnumerator through __result, so a target with any
            // other return type is not hooked.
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
            return BeforeStartupCinematic(ref __result);
        }
    }

    [HarmonyPatch]
    private static class CinematicsPlayPatch
    {
        private static readonly List<MethodBase> targets = new List<MethodBase>();

        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
            // Clear the list so that a repeated discovery does not register the same methods
            // twice.
            targets.Clear();
            var type = AccessTools.TypeByName("CinematicsManager");
            if (type != null)
            {
                foreach (var method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (method.Name != "Play" || method.ReturnType != typeof(bool)) continue;
                    var args = method.GetParameters();
                    // Only the two-argument Play overloads whose first argument is an enum are
                    // guarded. Other Play overloads run untouched.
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

    [HarmonyPatch(typeof(FejdStartup), "ShowCharacterSelection")]
    private static class CharacterSelectionShownPatch
    {
        internal static bool Prepare(MethodBase original)
        {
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
            if (AccessTools.Method(typeof(Hud), "ShuffleTips") == null
                || AccessTools.Field(typeof(Hud), "m_loadingImage") == null
                || AccessTools.Field(typeof(Hud), "m_loadingTips") == null)
            {
                Warn("Loading screen: Hud.ShuffleTips / m_loadingImage / m_loadingTips not found in this Valheim build; custom loading screens disabled.");
                return false;
            }
            // This is looked up only after the required Hud members are confirmed. A missing field
            // only degrades behaviour and does not disable the patch.
            firstSpawnField = AccessTools.Field(typeof(Game), "m_firstSpawn");
            if (firstSpawnField == null)
                Warn("Loading screen: Game.m_firstSpawn not found; every loading screen counts as 'join'.");
            var p = Instance;
            Log("Loading screen: hooked Hud.ShuffleTips; images=" +
                (p == null ? 0 : p.loadingImageFiles.Count) + ", tips=" +
                (p == null ? 0 : p.customLoadingTips.Count) + ".");
            return true;
        }

        [HarmonyPrefix]
        internal static void Prefix(Hud __instance)
        {
            BeforeLoadingScreenSetup(__instance);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "ResetStartupMusic")]
    private static class MenuMusicPatch
    {
        internal static bool Prepare(MethodBase original)
        {
            if (original != null) return true;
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
            foreach (var m in typeof(ItemDrop.ItemData).GetMethods(
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (m.Name != "GetTooltip" || m.ReturnType != typeof(string)) continue;
                var ps = m.GetParameters();
                if (ps.Length < 2 || ps[0].ParameterType != typeof(ItemDrop.ItemData)) continue;
                // When several overloads match, the one with the most parameters wins.
                if (best == null || ps.Length > best.GetParameters().Length) best = m;
            }
            target = best;
            if (best == null)
            {
                Warn("Tooltips: ItemDrop.ItemData.GetTooltip(ItemData, ...) not found in this Valheim build; custom item tooltips disabled.");
                return false;
            }
            // Reset before the search, because a re-run of Prepare may pick a different overload.
            tooltipAppendingArg = -1;
            var ps2 = best.GetParameters();
            for (int i = 0; i < ps2.Length; i++)
                if (ps2[i].ParameterType == typeof(bool) && ps2[i].Name == "appending")
                    tooltipAppendingArg = i;
            Log("Tooltips: hooked ItemData.GetTooltip (" + ps2.Length + " args); entries=" +
                itemTooltipText.Count + ".");
            return true;
        }

        internal static MethodBase TargetMethod() { return target; }

        [HarmonyPostfix]
        internal static void Postfix(object[] __args, ref string __result)
        {
            AfterItemTooltip(__args, ref __result);
        }
    }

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
            // Without a plugin instance there is nowhere to store the restyle, so nothing is
            // patched.
            if (p == null) return false;
            DeathlinkRestyle restyle = DeathlinkRestyle.TryCreate(p.Logger);
            if (restyle == null) return false;
            MethodInfo create = AccessTools.Method(restyle.UiType, "CreateStaticUIObjects");
            MethodInfo setList = AccessTools.Method(restyle.UiType, "SetChoiceList");
            MethodInfo show = AccessTools.Method(restyle.UiType, "Show");
            MethodInfo change = AccessTools.Method(restyle.UiType, "ShowForChange");
            // ShowForChange is optional. The other three methods are required.
            if (create == null || setList == null || show == null)
            {
                Warn("Deathlink window: DeathChoiceUI.CreateStaticUIObjects/SetChoiceList/Show not found in this Deathlink version; its window is left as it is.");
                return false;
            }
            targets.Add(create);
            targets.Add(setList);
            targets.Add(show);
            if (change != null) targets.Add(change);
            // The restyle is stored only once every required target is present.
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
        private sealed class Applied { public string Previous; }

        /// <summary>
        /// Puts the pending password into Valheim's ServerPassword for the duration of this
        /// handshake. The finalizer then puts the previous value back.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(out Applied __state)
        {
            __state = null;
            if (!PendingPasswordActive) return;

            // A pending password is dropped without use if the plugin is disabled, the expiry has
            // passed, or the configuration no longer matches it.
            if (Instance == null || Instance.pluginEnabled == null || !Instance.pluginEnabled.Value ||
                DateTime.UtcNow >= pendingPasswordExpiryUtc || !Instance.PendingPasswordMatchesConfiguration())
            {
                ClearPendingPassword();
                return;
            }

            try
            {
                string previous;
                if (!TryGetServerPassword(out previous) || !TrySetServerPassword(PendingPassword))
                {
                    Instance?.Logger.LogWarning(
                        "Quick Connect: Valheim ServerPassword property unavailable; manual entry may be required.");
                    // __state stays null here, so the finalizer restores nothing. The finally
                    // block still discards the pending password.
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
                // Runs on every path out of the try block. A pending password is therefore tried
                // on at most one handshake.
                ClearPendingPassword();
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, Applied __state)
        {
            // A non-null __state means the prefix really replaced the password, so only then is
            // the previous value written back.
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
            // Returning the caught exception unchanged lets Harmony rethrow it. Returning null
            // would swallow it.
            return __exception;
        }
    }
}
}

/*
 * Rewires the main menu's character-select buttons, gates a restyle of Deathlink's profile window,
 * appends custom text to item tooltips and overlays captions on loading-screen images, all on
 * shared Plugin fields. AttachToCharacterMenu reads FejdStartup's private buttons through
 * reflection, clones the start button and swaps click events. It keeps each saved and installed
 * event so that RestoreCharacterBindings can undo only what is still in place. The tooltip and
 * caption files are reparsed only when their path, write time or length changes. The static
 * tooltip postfix and ApplyLoadingCaption read the dictionaries those reloads fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValhallaMenuCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        void AttachToCharacterMenu()
        {
            // Nothing is done unless the character-select screen is active in the hierarchy, so
            // calling this while another menu page is open is harmless.
            FejdStartup menu = FejdStartup.instance; if (menu == null || menu.m_characterSelectScreen == null || !menu.m_characterSelectScreen.activeInHierarchy) return;
            // A binding that is still live, with the primary button active and the clone present,
            // is kept as is, so repeated calls do not clone again.
            if (characterPrimaryButton != null && characterPrimaryButton.gameObject.activeInHierarchy && localButton != null) return;

            // m_csStartButton is private, so it is read by reflection; if the field is missing,
            // startField is null and the warning path below is taken.
            FieldInfo startField = AccessTools.Field(typeof(FejdStartup), "m_csStartButton");
            Button original = startField == null ? null : startField.GetValue(menu) as Button;
            if (original == null || !original.gameObject.activeInHierarchy)
            {
                // Throttled to at most one warning every 10 seconds of unscaled time, so a menu
                // that stays in this state does not flood the log.
                if (Time.unscaledTime > nextCharacterLookupLog) { nextCharacterLookupLog = Time.unscaledTime + 10f; Logger.LogWarning("Character menu: FejdStartup.m_csStartButton not active; no buttons changed."); }
                return;
            }
            // A stale binding from an earlier menu instance is undone before rebinding, so saved
            // events never point at the wrong buttons.
            if (characterPrimaryButton != null || localButton != null) RestoreCharacterBindings();
            if (original.GetComponent<RectTransform>() == null) return;
            characterPrimaryButton = original;
            savedStartClick = original.onClick;
            CaptureOriginalCharacterLabels(original);
            Transform row = original.transform.parent;
            Button originalNew = AccessTools.Field(typeof(FejdStartup), "m_csNewButton")?.GetValue(menu) as Button;
            Button originalRemove = AccessTools.Field(typeof(FejdStartup), "m_csRemoveButton")?.GetValue(menu) as Button;
            // Fallback when the reflected New button is missing, inactive or the start button
            // itself: the first other active sibling button whose text matches NEW (via HasText)
            // is used.
            if (originalNew == null || !originalNew.gameObject.activeInHierarchy || originalNew == original) foreach (Button candidate in row.GetComponentsInChildren<Button>(true)) if (candidate != original && candidate.gameObject.activeInHierarchy && HasText(candidate,"NEW")) { originalNew = candidate; break; }
            if (originalRemove == null || !originalRemove.gameObject.activeInHierarchy || originalRemove == original) foreach (Button candidate in row.GetComponentsInChildren<Button>(true)) if (candidate != original && candidate.gameObject.activeInHierarchy && HasText(candidate,"REMOVE")) { originalRemove = candidate; break; }
            if (originalNew != null && originalNew != original) CaptureOriginalCharacterLabels(originalNew);
            if (originalRemove != null && originalRemove != original) CaptureOriginalCharacterLabels(originalRemove);
            // The clone is parented to the same row as the start button, so it takes part in that
            // row's layout.
            GameObject clone = Object.Instantiate(original.gameObject, row); localButton = clone == null ? null : clone.GetComponent<Button>();
            // If the clone has no Button, it is destroyed and everything is rolled back before any
            // handler has been swapped.
            if (localButton == null) { if (clone != null) Destroy(clone); RestoreCharacterBindings(); Logger.LogWarning("Character menu: could not clone the Play Local button; original controls retained."); return; }
            try
            {
                // Placing the clone at the start button's index plus one puts it right after that
                // button in the row's layout order.
                localButton.name = "Valhalla_ExtraCharacterSlot"; RemoveLocalization(localButton); localButton.transform.SetSiblingIndex(original.transform.GetSiblingIndex() + 1);
                // A fresh event replaces the start button's event, and its reference is kept in
                // installedStartClick so that RestoreCharacterBindings can tell whether the button
                // still carries this handler.
                original.onClick = new Button.ButtonClickedEvent(); installedStartClick = original.onClick; original.onClick.AddListener(OnEnterValhalla); SetButtonLabel(original, buttonTitle.Value);
                // Remapping needs two distinct buttons; if either is missing, or both resolve to
                // the same button, the fallback branch leaves New and Remove untouched.
                nativeSlotActionsMapped = originalNew != null && originalRemove != null && originalNew != originalRemove;
                if (nativeSlotActionsMapped)
                {
                    characterNewButton = originalNew; characterRemoveButton = originalRemove; savedNewClick = originalNew.onClick; savedRemoveClick = originalRemove.onClick;
                    originalNew.onClick = new Button.ButtonClickedEvent(); originalNew.onClick.AddListener(OpenLocalWorldSelection); installedNewClick = originalNew.onClick;
                    // Each action shifts one button along: Remove now runs the vanilla New
                    // handler, and the clone runs the vanilla Remove handler, through forwarding
                    // events that call the saved ones.
                    originalRemove.onClick = MakeForwardingClick(savedNewClick); installedRemoveClick = originalRemove.onClick; localButton.onClick = MakeForwardingClick(savedRemoveClick);
                    RemoveLocalization(originalNew); RemoveLocalization(originalRemove); SetButtonLabel(originalNew,"PLAY LOCAL"); SetButtonLabel(originalRemove,"NEW"); SetButtonLabel(localButton,"REMOVE");
                    Logger.LogInfo("CHAR slots: remapped Start->Enter; New->Play Local; Remove->New; Extra->Remove. Click handlers preserved.");
                }
                else
                {
                    // Fallback: only the clone gets a new job, opening local world selection, and
                    // vanilla New and Remove keep their own events.
                    localButton.onClick = new Button.ButtonClickedEvent(); localButton.onClick.AddListener(OpenLocalWorldSelection); SetButtonLabel(localButton,"PLAY LOCAL");
                    Logger.LogWarning("CHAR slots: vanilla New/Remove buttons not both found. Original v1.5 arrangement retained to protect their actions.");
                }
                Logger.LogInfo("Character menu: bound exact m_csStartButton=" + original.name + ", parent=" + row.name + ", cloned extra; actionsMapped=" + nativeSlotActionsMapped);
            }
            catch (Exception ex) { if (Time.unscaledTime >= nextCharacterLookupLog) { nextCharacterLookupLog = Time.unscaledTime + 8f; Logger.LogWarning("Character menu: mapping failed; original buttons will be restored: " + ex.Message); } try { RestoreCharacterBindings(); } catch (Exception cleanupFailure) { Logger.LogWarning("Character menu: rollback failed: " + cleanupFailure.Message); } }
        }
        /// <summary>
        /// Wraps an existing click event in a new one whose single listener invokes it, so every
        /// listener on the saved event still runs; a null input yields an empty event that does
        /// nothing on click.
        /// </summary>
        static Button.ButtonClickedEvent MakeForwardingClick(Button.ButtonClickedEvent original)
        { Button.ButtonClickedEvent forward = new Button.ButtonClickedEvent(); if (original != null) forward.AddListener(delegate { original.Invoke(); }); return forward; }

        /// <summary>
        /// Undoes AttachToCharacterMenu and clears all character-menu state so that the next attach
        /// starts fresh.
        /// </summary>
        void RestoreCharacterBindings()
        {
            // A click event is restored only when the button's current event is still the exact
            // object installed here, so a handler that something else assigned later is left
            // alone.
            if (characterPrimaryButton != null && savedStartClick != null && installedStartClick != null && characterPrimaryButton.onClick == installedStartClick) { characterPrimaryButton.onClick = savedStartClick; RestoreOriginalCharacterLabels(characterPrimaryButton,"START"); }
            if (characterNewButton != null && savedNewClick != null && installedNewClick != null && characterNewButton.onClick == installedNewClick) { characterNewButton.onClick = savedNewClick; RestoreOriginalCharacterLabels(characterNewButton,"NEW"); }
            if (characterRemoveButton != null && savedRemoveClick != null && installedRemoveClick != null && characterRemoveButton.onClick == installedRemoveClick) { characterRemoveButton.onClick = savedRemoveClick; RestoreOriginalCharacterLabels(characterRemoveButton,"REMOVE"); }
            // Each Localize component gets back the enabled state it had before RemoveLocalization
            // turned it off; destroyed components are skipped.
            foreach (KeyValuePair<MonoBehaviour, bool> pair in suspendedLocalizations) if (pair.Key != null) pair.Key.enabled = pair.Value;
            suspendedLocalizations.Clear(); originalCharacterLabels.Clear(); buttonTextCache.Clear();
            // The clone is deactivated before Destroy, which Unity defers to the end of the frame,
            // so it disappears from the layout right away.
            if (localButton != null) { localButton.gameObject.SetActive(false); Destroy(localButton.gameObject); }
            // Setting characterRefreshPending and zeroing the tries and canvas frame makes the
            // refresh logic run again after the next bind.
            localButton = null; characterPrimaryButton = null; characterNewButton = null; characterRemoveButton = null; savedStartClick = savedNewClick = savedRemoveClick = null; installedStartClick = installedNewClick = installedRemoveClick = null; nativeSlotActionsMapped = false; renderedSlotLabels.Clear(); activeVisibleStart = null; activeLegacyStart = null; hasStableCharacterCenters = false; characterRefreshPending = true; characterRefreshTries = 0; lastCharacterCanvasFrame = -1;
        }
        void RemoveLocalization(Button button)
        {
            if (button == null) return;
            // Localize components are matched by type name, with no compile-time reference. Each
            // one's original enabled state is recorded only the first time it is seen, so a second
            // call cannot overwrite it with false.
            foreach (MonoBehaviour component in button.GetComponentsInChildren<MonoBehaviour>(true))
                if (component != null && component.GetType().Name == "Localize") { if (!suspendedLocalizations.ContainsKey(component)) suspendedLocalizations.Add(component, component.enabled); component.enabled = false; }
        }

        // Deathlink compatibility: restyling of Deathlink's profile selection window.
        void BindDeathlinkWindowConfig()
        {
            // Read through DeathlinkWindowOn together with the master switch.
            deathlinkWindowEnabled = Config.Bind("DeathlinkWindow", "Enabled", true, "When Deathlink is installed: give its profile selection window the SeneaL UI look and a layout where every section fits (long lists scroll). Off = Deathlink's own window. Without Deathlink this does nothing.");
            // The value is passed through DeathlinkText.ClampScale before use, so out-of-range
            // entries are limited there.
            deathlinkTextScale = Config.Bind("DeathlinkWindow", "TextScale", 1.4f, "Size of the SeneaL text styles inside the Deathlink window (0.8-2.2). SeneaL's sizes are made for its own HUD canvas; Deathlink's window sits on a different canvas, so 1.4 matches the rest of the game at 1080p-1440p.");
        }
        /// <summary>
        /// Null checks cover the time before both config entries are bound; until then the window
        /// counts as off.
        /// </summary>
        bool DeathlinkWindowOn { get { return pluginEnabled != null && pluginEnabled.Value && deathlinkWindowEnabled != null && deathlinkWindowEnabled.Value; } }
        /// <summary>
        /// Static, so it reaches the plugin through Instance; nothing happens before the plugin
        /// exists or when no restyler is set up.
        /// </summary>
        static void AfterDeathlinkWindowChange()
        {
            Plugin plugin = Instance; if (plugin == null || plugin.deathlinkRestyle == null) return;
            // Applies the restyle only while the window option is on. Any exception falls through
            // to a full restore of Deathlink's own layout.
            try { if (plugin.DeathlinkWindowOn) plugin.deathlinkRestyle.Apply(DeathlinkText.ClampScale(plugin.deathlinkTextScale.Value)); }
            catch (Exception exception) { plugin.Logger.LogWarning("Deathlink window: restyle failed, restoring Deathlink's layout: " + exception.Message); plugin.RestoreDeathlinkWindow(); }
        }
        internal bool DeathlinkWindowStillWanted() { return DeathlinkWindowOn; }
        void RestoreDeathlinkWindow() { if (deathlinkRestyle != null) deathlinkRestyle.Restore(); }

        // Item tooltips.
        void BindTooltipConfig()
        {
            tooltipsEnabled = Config.Bind("Tooltips", "Enabled", true, "Add extra text from BepInEx/config/ValhallaMenu/<File> to item tooltips. With an empty file nothing changes.");
            tooltipsFile = Config.Bind("Tooltips", "File", "item_tooltips.txt", "Tooltip file inside BepInEx/config/ValhallaMenu. Format: ItemPrefabName = text");
            tooltipsColor = Config.Bind("Tooltips", "TextColor", "#E8C97A", "Hex color (#RRGGBB) for the added text. Rich text inside an entry can override it.");
            tooltipsMultipleLines = Config.Bind("Tooltips", "MultipleLines", TooltipLinesMode.All, "When an item has several lines in the file. All: show every line. Random: show one line, a different one each time the item is hovered (every line once before any repeats).");
        }
        /// <summary>
        /// Harmony postfix on the tooltip builder. __args holds the patched call's arguments, and
        /// __result is the tooltip string, which can be replaced.
        /// </summary>
        static void AfterItemTooltip(object[] __args, ref string __result)
        {
            Plugin plugin = Instance;
            // Returns early with an empty tooltip table, the master switch off or the tooltip
            // switch off, leaving the vanilla string untouched.
            if (plugin == null || __result == null || itemTooltipText.Count == 0 || !plugin.pluginEnabled.Value || !plugin.tooltipsEnabled.Value) return;
            try
            {
                bool append = false;
                // tooltipAppendingArg is the index of a bool argument; a negative or out-of-range
                // index leaves append false. When that argument is true, the tooltip is left
                // untouched.
                if (tooltipAppendingArg >= 0 && tooltipAppendingArg < __args.Length)
                {
                    object arg = __args[tooltipAppendingArg];
                    if (arg is bool) append = (bool)arg;
                }
                if (append) return;
                // __args[0] is expected to be the item; any other type, or null, returns early.
                ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData; if (item == null) return;
                string key = null;
                // The drop-prefab name is tried first and the shared m_name second. Both lookups
                // ignore case because ReloadTooltipFile builds the dictionaries with
                // OrdinalIgnoreCase.
                if (item.m_dropPrefab != null && itemTooltipText.ContainsKey(item.m_dropPrefab.name)) key = item.m_dropPrefab.name;
                else if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name) && itemTooltipText.ContainsKey(item.m_shared.m_name)) key = item.m_shared.m_name;
                if (key == null) return;
                string line;
                List<string> lines;
                // In Random mode the rotation picks one line per hover. Otherwise the joined text
                // is used, with all of the item's lines separated by newlines.
                if (plugin.tooltipsMultipleLines.Value == TooltipLinesMode.Random && itemTooltipLines.TryGetValue(key, out lines)) line = tooltipRotation.Pick(key, lines, Time.unscaledTime, tooltipRandom);
                else itemTooltipText.TryGetValue(key, out line);
                if (string.IsNullOrEmpty(line)) return;
                // Trailing whitespace is trimmed before a blank line and the coloured text are
                // added, e.g. "Iron sword\n" with line "Sharp" becomes "Iron
                // sword\n\n<color=#E8C97A>Sharp</color>".
                __result = __result.TrimEnd() + "\n\n<color=" + plugin.tooltipColorValue + ">" + line + "</color>";
            }
            catch { }
        }
        void ReloadTooltipFile()
        {
            // The colour is normalized on every call, even with tooltips off, with #E8C97A as the
            // fallback.
            tooltipColorValue = HexColor.Normalize(tooltipsColor.Value, "#E8C97A");
            if (!tooltipsEnabled.Value) return;
            try
            {
                // Path.GetFileName keeps only the file name from the config value, so the file is
                // always looked up directly inside dataFolder.
                string path = Path.Combine(dataFolder, Path.GetFileName(tooltipsFile.Value ?? "item_tooltips.txt"));
                if (!File.Exists(path))
                {
                    // A missing file is replaced by the commented template, which is then parsed
                    // like any other file.
                    File.WriteAllText(path, TooltipFile.Template);
                    Logger.LogInfo("Tooltips: created a commented example file at " + path + ".");
                }
                FileInfo info = new FileInfo(path);
                // Path, last-write time and length act as a change stamp; if all three match the
                // last load, the file is not read again.
                if (loadedTooltipPath == path && loadedTooltipUtc == info.LastWriteTimeUtc && loadedTooltipLength == info.Length) return;
                // The stamp is stored before the size check, so an oversized file is not checked
                // again until it changes.
                loadedTooltipPath = path; loadedTooltipUtc = info.LastWriteTimeUtc; loadedTooltipLength = info.Length;
                // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. Above it, both tables are
                // emptied, so no tooltip text is added.
                if (info.Length > 2 * 1024 * 1024)
                {
                    Logger.LogWarning("Tooltips: file exceeds 2 MiB; ignored.");
                    itemTooltipText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    itemTooltipLines = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    return;
                }
                List<string> warnings = new List<string>();
                itemTooltipLines = TooltipFile.ParseEntries(File.ReadAllText(path), warnings);
                Dictionary<string, string> joined = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each entry's lines are joined with "\n" into the text used in All mode, while
                // itemTooltipLines keeps the separate lines for Random mode.
                foreach (KeyValuePair<string, List<string>> pair in itemTooltipLines) joined[pair.Key] = string.Join("\n", pair.Value.ToArray());
                itemTooltipText = joined;
                // Clearing the rotation drops any per-item state built from the old lines.
                tooltipRotation.Clear();
                foreach (string w in warnings) Logger.LogWarning("Tooltips: " + Path.GetFileName(path) + " " + w);
                Logger.LogInfo("Tooltips: " + itemTooltipText.Count + " item(s) with custom text.");
            }
            catch (Exception e) { Logger.LogWarning("Tooltips: file read failed: " + e.Message); }
        }

        // Loading-screen captions (small text overlay for the moody loading screens).
        void BindCaptionConfig()
        {
            captionsEnabled = Config.Bind("LoadingScreen", "ShowCaptions", true, "Show a caption on your loading-screen images, from CaptionsFile. No captions in the file = nothing is shown.");
            captionsFile = Config.Bind("LoadingScreen", "CaptionsFile", "captions.txt", "Captions file inside the ImageFolder. Format: image.png = caption text   (* = caption for all other images).");
            captionPosition = Config.Bind("LoadingScreen", "CaptionPosition", CaptionCorner.BottomLeft, "Where the caption sits on the screen. The loading tip is at the bottom centre, so a corner usually works best.");
            // The 12–96 range is enforced again with Mathf.Clamp in ShowCaption.
            captionFontSize = Config.Bind("LoadingScreen", "CaptionFontSize", 30, new ConfigDescription("Caption text size.", new AcceptableValueRange<int>(12, 96)));
            captionColor = Config.Bind("LoadingScreen", "CaptionColor", "#FFFFFF", "Caption colour as #RRGGBB or #RRGGBBAA. A dark outline is added so it stays readable on bright images.");
        }
        string CaptionsPath()
        {
            return Path.Combine(Path.Combine(dataFolder, Path.GetFileName(loadingImageFolder.Value ?? "loading_screens")), Path.GetFileName(captionsFile.Value ?? "captions.txt"));
        }
        void ReloadCaptionsFile()
        {
            try
            {
                string path = CaptionsPath();
                if (!File.Exists(path))
                {
                    // The image folder may not exist yet, so it is created before the template is
                    // written.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, CaptionFile.Template);
                    Logger.LogInfo("Loading screen: created a commented example captions file at " + path + ".");
                }
                FileInfo info = new FileInfo(path);
                // The same path, write-time and length stamp as the tooltip file stops an
                // unchanged file from being reparsed.
                if (loadedCaptionsPath == path && loadedCaptionsUtc == info.LastWriteTimeUtc && loadedCaptionsLength == info.Length) return;
                loadedCaptionsPath = path; loadedCaptionsUtc = info.LastWriteTimeUtc; loadedCaptionsLength = info.Length;
                // The limit is 512 × 1024 = 524,288 bytes; a larger file empties the caption
                // table.
                if (info.Length > 512 * 1024)
                {
                    Logger.LogWarning("Loading screen: captions file exceeds 512 KiB; ignored.");
                    loadingCaptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    return;
                }
                List<string> warnings = new List<string>();
                loadingCaptions = CaptionFile.Parse(File.ReadAllText(path), warnings);
                foreach (string w in warnings) Logger.LogWarning("Loading screen captions: " + w);
                Logger.LogInfo("Loading screen: " + loadingCaptions.Count + " caption(s) loaded.");
            }
            catch (Exception e) { Logger.LogWarning("Loading screen: captions file read failed: " + e.Message); }
        }
        void ApplyLoadingCaption(string imagePath)
        {
            // Captions are keyed by the image's file name only, so identically named images in
            // different folders share one caption. A disabled option or a null path gives no
            // caption.
            string caption = captionsEnabled.Value && imagePath != null ? CaptionFile.Lookup(loadingCaptions, Path.GetFileName(imagePath)) : null;
            if (string.IsNullOrEmpty(caption)) { HideLoadingCaption(); return; }
            // The first display failure is logged in full, later ones are not. The caption object
            // is destroyed each time a display fails.
            try { ShowCaption(caption); }
            catch (Exception e) { if (!captionErrorLogged) { captionErrorLogged = true; Logger.LogWarning("Loading screen: caption could not be shown: " + e); } DestroyLoadingCaption(); }
        }
        void ShowCaption(string caption)
        {
            // Without an image whose parent can hold the caption, nothing is shown.
            TextMeshProUGUI text = EnsureCaptionText();
            if (text == null) return;
            text.gameObject.SetActive(true);
            text.text = caption;
            text.fontSize = Mathf.Clamp(captionFontSize.Value, 12, 96);
            Color color;
            // The colour is normalized with a white fallback, and if parsing still fails, plain
            // white is used.
            if (!ColorUtility.TryParseHtmlString(HexColor.Normalize(captionColor.Value, "#FFFFFF"), out color)) color = Color.white;
            text.color = color;
            PlaceCaption(text);
            // Moving the caption to the last sibling draws it above the loading image and any
            // other sibling UI.
            text.transform.SetAsLastSibling();
            if (!captionOutlineApplied)
            {
                // The flag is set before trying, so a failing outline is attempted only once per
                // caption object.
                captionOutlineApplied = true;
                try { ApplyCaptionOutline(text); }
                catch (Exception e) { Logger.LogInfo("Loading screen: caption outline unavailable (" + e.Message + ")."); }
            }
        }
        TextMeshProUGUI EnsureCaptionText()
        {
            // loadingDisplayTarget is preferred over boundLoadingImage, and the caption becomes a
            // sibling of whichever image is used.
            Image image = loadingDisplayTarget != null ? loadingDisplayTarget : boundLoadingImage;
            Transform parent = image != null ? image.transform.parent : null;
            if (parent == null) return null;
            if (captionText != null)
            {
                // If the image has moved under another parent, the existing caption follows it
                // instead of a second one being created.
                if (captionText.transform.parent != parent) captionText.transform.SetParent(parent, false);
                return captionText;
            }
            GameObject go = new GameObject("ValhallaCompanion_LoadingCaption", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            TMP_Text tip = boundHud != null ? boundHud.m_loadingTip : null;
            // The font and material are copied from the HUD's loading tip when it is available, so
            // the caption matches the game's text.
            if (tip != null && tip.font != null) { text.font = tip.font; if (tip.fontSharedMaterial != null) text.fontSharedMaterial = tip.fontSharedMaterial; }
            // With raycastTarget off, the caption does not catch pointer events meant for the UI
            // beneath it.
            text.raycastTarget = false;
            text.richText = true;
            text.overflowMode = TextOverflowModes.Overflow;
            // A new text object needs its own outline, so the flag is reset here.
            captionOutlineApplied = false;
            captionText = text;
            return text;
        }
        void ApplyCaptionOutline(TextMeshProUGUI text)
        {
            Material template = text.fontSharedMaterial;
            // The font's default material is used when the text has no shared material.
            if (template == null && text.font != null) template = text.font.material;
            if (template == null) { Logger.LogInfo("Loading screen: caption has no font material; outline skipped."); return; }
            // The material is copied, so outline settings never change the shared font material
            // used by other texts.
            Material material = new Material(template);
            material.name = "ValhallaCompanion_CaptionMaterial";
            // Outline and underlay need both of their TextMeshPro shader properties; a shader with
            // neither gets no effect, and the copy is destroyed.
            bool outline = material.HasProperty("_OutlineWidth") && material.HasProperty("_OutlineColor");
            bool shadow = material.HasProperty("_UnderlayColor") && material.HasProperty("_UnderlayOffsetX");
            if (!outline && !shadow) { Destroy(material); Logger.LogInfo("Loading screen: caption font shader '" + template.shader.name + "' has no outline support."); return; }
            if (outline)
            {
                material.EnableKeyword("OUTLINE_ON");
                // The outline is 0.2 wide and black at 90% opacity. The underlay below is a 75%
                // black shadow offset 0.6 right and down.
                material.SetFloat("_OutlineWidth", 0.2f);
                material.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0.9f));
            }
            if (shadow)
            {
                material.EnableKeyword("UNDERLAY_ON");
                material.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.75f));
                material.SetFloat("_UnderlayOffsetX", 0.6f);
                material.SetFloat("_UnderlayOffsetY", -0.6f);
                if (material.HasProperty("_UnderlayDilate")) material.SetFloat("_UnderlayDilate", 0.2f);
                if (material.HasProperty("_UnderlaySoftness")) material.SetFloat("_UnderlaySoftness", 0.4f);
            }
            // A material from an earlier caption object is destroyed before it is replaced, so
            // only one copy stays alive.
            if (captionMaterial != null) Destroy(captionMaterial);
            captionMaterial = material;
            text.fontSharedMaterial = material;
            Logger.LogInfo("Loading screen: caption outline=" + outline + ", shadow=" + shadow + " (shader " + template.shader.name + ").");
        }
    }
}

/*
 * Replaces Valheim's loading-screen background, tips and logo with files from the plugin's data
 * folder, and gives the game's originals back when the feature is off or a new Hud is bound.
 * BeforeLoadingScreenSetup receives the Hud and calls ApplyLoadingScreen. That method binds the
 * Hud, saving its originals once, then rescans the image folders and tips file, rewrites the tip
 * list, applies the logo, spinner and shading options, and shows an image chosen for the spawn
 * context. UpdateLoadingScreenRuntime polls the live screen. It opens and closes a separate
 * teleport image as the teleport panel appears and goes away, and advances the slideshow. All
 * showing goes through one loaded texture and sprite pair, plus the current list, target and
 * context fields that the slideshow reads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Anchors the caption to the configured corner. For example, TopRight gives top = true and
        /// x = 1, so the anchor and pivot are (1, 1), the offset is (-48, -48) and the alignment is
        /// TopRight. BottomCenter gives x = 0.5 and y = 0, an offset of (0, 48) and Bottom
        /// alignment. Any corner value not named here ends up bottom-centre, because both tests
        /// fall through to their last case.
        /// </summary>
        private void PlaceCaption(TextMeshProUGUI text)
        {
            var rt = text.rectTransform;
            var corner = captionPosition.Value;
            bool top = corner == CaptionCorner.TopLeft || corner == CaptionCorner.TopCenter || corner == CaptionCorner.TopRight;
            float x = corner == CaptionCorner.TopLeft || corner == CaptionCorner.BottomLeft ? 0f :
                (corner == CaptionCorner.TopRight || corner == CaptionCorner.BottomRight ? 1f : 0.5f);
            float y = top ? 1f : 0f;
            // Pivot and anchors share one point, so anchoredPosition is measured from that screen
            // corner and the 48-unit inset points inward on each side.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(x, y);
            rt.anchoredPosition = new Vector2(x == 0f ? 48f : (x == 1f ? -48f : 0f), top ? -48f : 48f);
            // The fixed 900 x 300 box grows away from the pivot corner. With a centre pivot it
            // extends 450 units to each side.
            rt.sizeDelta = new Vector2(900f, 300f);
            text.alignment = top
                ? (x == 0f ? TextAlignmentOptions.TopLeft : x == 1f ? TextAlignmentOptions.TopRight : TextAlignmentOptions.Top)
                : (x == 0f ? TextAlignmentOptions.BottomLeft : x == 1f ? TextAlignmentOptions.BottomRight : TextAlignmentOptions.Bottom);
        }

        /// <summary>
        /// Only hides the caption, so it can be shown again without being rebuilt.
        /// DestroyLoadingCaption is what frees it.
        /// </summary>
        private void HideLoadingCaption() { if (captionText != null) captionText.gameObject.SetActive(false); }

        /// <summary>
        /// Frees the caption object and its material and nulls both fields, so repeated calls and
        /// later null checks are harmless.
        /// </summary>
        private void DestroyLoadingCaption()
        {
            if (captionText != null) Destroy(captionText.gameObject);
            captionText = null;
            if (captionMaterial != null) Destroy(captionMaterial);
            captionMaterial = null;
        }

        /// <summary>
        /// Binds every [LoadingScreen] setting and then the caption settings. The code reads each
        /// entry through .Value at the moment of use, so changes take effect on the next loading
        /// screen or slideshow step.
        /// </summary>
        private void BindLoadingScreenConfig()
        {
            loadingEnabled = Config.Bind("LoadingScreen", "Enabled", true,
                "Use custom loading-screen images and tips from BepInEx/config/ValhallaMenu. With no images and no tips nothing changes.");
            loadingImageFolder = Config.Bind("LoadingScreen", "ImageFolder", "loading_screens",
                "Folder inside BepInEx/config/ValhallaMenu holding .png/.jpg loading images (up to 16 MiB / 16 megapixels each; 1920x1080 recommended). Optional sub-folders join, respawn and teleport hold images for just that moment.");
            loadingImageOrder = Config.Bind("LoadingScreen", "ImageOrder", ImageOrderMode.Random,
                "Random: shuffled, every image is shown once before any repeats. Sequential: in file-name order.");
            loadingImageFit = Config.Bind("LoadingScreen", "ImageFit", ImageFitMode.Cover,
                "Cover: fill the screen, cropping the edges if the aspect ratio differs. Fit: show the whole image (letterbox). Stretch: fill and distort.");
            loadingSlideshowSeconds = Config.Bind("LoadingScreen", "SlideshowSeconds", 20f,
                "While a loading screen stays up this long, switch to the next image (minimum 3). 0 = keep one image per loading screen.");
            loadingTipsFile = Config.Bind("LoadingScreen", "TipsFile", "loading_tips.txt",
                "Tips file inside BepInEx/config/ValhallaMenu, one tip per line.");
            loadingTipsMode = Config.Bind("LoadingScreen", "TipsMode", TipsModeSetting.Replace,
                "Replace: show only your tips. Append: vanilla tips plus yours. Off: vanilla tips only. An empty tips file always shows vanilla tips.");
            loadingLogoMode = Config.Bind("LoadingScreen", "Logo", LoadingLogoMode.Keep,
                "Logo at the top of the loading screen. Keep: as it is. Custom: LogoFile (or, if that file is missing, the [Branding] title logo). Hide: no logo.");
            loadingLogoFile = Config.Bind("LoadingScreen", "LogoFile", "loading_logo.png",
                "PNG in BepInEx/config/ValhallaMenu used when Logo = Custom. Missing = the [Branding] LogoFile is used.");
            loadingHideSpinner = Config.Bind("LoadingScreen", "HideSpinner", false,
                "Hide the spinning loading icon in the corner.");
            loadingHideShading = Config.Bind("LoadingScreen", "HideShading", false,
                "Show your images at full brightness: removes Valheim's darkening of the background image and its shading layers.");
            BindCaptionConfig();
        }

        /// <summary>
        /// Static entry point that receives the game's Hud. Exceptions are caught and logged here
        /// so a failure in the plugin does not escape into the game's own Hud setup.
        /// </summary>
        private static void BeforeLoadingScreenSetup(Hud __instance)
        {
            Plugin plugin = Instance;
            if (plugin == null) return;
            try { plugin.ApplyLoadingScreen(__instance); }
            catch (Exception ex) { plugin.Logger.LogWarning("Loading screen: could not apply custom screen: " + ex); }
        }

        /// <summary>
        /// Reads the game's first-spawn flag through a reflected field. It falls back to true when
        /// the field was not found, when there is no Game, or when the read or cast throws, so a
        /// context is always produced.
        /// </summary>
        private LoadingContext CurrentSpawnContext()
        {
            bool firstSpawn = true;
            try
            {
                if (firstSpawnField != null && Game.instance != null)
                    firstSpawn = (bool)firstSpawnField.GetValue(Game.instance);
            }
            catch { firstSpawn = true; }
            return LoadingSets.ContextForSpawn(firstSpawn);
        }

        /// <summary>
        /// Binding comes first so the originals are saved before anything is changed. Files are
        /// reloaded before the tips and image steps use them. When either switch is off, everything
        /// is restored instead and nothing new is applied.
        /// </summary>
        private void ApplyLoadingScreen(Hud hud)
        {
            if (hud == null) return;
            if (!pluginEnabled.Value || !loadingEnabled.Value)
            {
                RestoreLoadingScreen();
                return;
            }
            BindLoadingHud(hud);
            ReloadLoadingScreenFiles();
            ApplyLoadingTips(hud);
            ApplyLoadingExtras(hud);
            ShowContextImage(CurrentSpawnContext(), boundLoadingImage);
        }

        private void BindLoadingHud(Hud hud)
        {
            // The != null check uses Unity's overloaded equality, so a Hud whose object was
            // destroyed counts as null and gets rebound even though the reference is the same.
            if (ReferenceEquals(boundHud, hud) && boundHud != null) return;
            // The old binding is undone while its references are still set, before they are
            // replaced with the new Hud's.
            RestoreLoadingScreen();
            boundHud = hud;
            boundLoadingImage = hud.m_loadingImage;
            savedLoadingSprite = boundLoadingImage != null ? boundLoadingImage.sprite : null;
            savedLoadingPreserveAspect = boundLoadingImage != null && boundLoadingImage.preserveAspect;
            // A copy is kept because ApplyLoadingTips overwrites the game's list in place, and the
            // copy is what later tip composition and restoring work from.
            savedLoadingTips = hud.m_loadingTips != null ? new List<string>(hud.m_loadingTips) : null;
            // Fitter and logo-search state refer to objects of the previous Hud, so they start
            // fresh.
            loadingFitter = null;
            loadingFitterAdded = false;
            loadingLogoSearched = false;
            LogLoadingHierarchyOnce(hud);
        }

        // Gives the bound Hud its own loading screen back and drops what the plugin added to it.
        // Safe with nothing bound, which BindLoadingHud relies on before binding a new Hud.
        private void RestoreLoadingScreen()
        {
            // Runs first, while boundLoadingImage still points at the game's image.
            RestoreLoadingSprite();
            // The vanilla tips go back into the game's own list object.
            if (boundHud != null && boundHud.m_loadingTips != null && savedLoadingTips != null)
            {
                boundHud.m_loadingTips.Clear();
                boundHud.m_loadingTips.AddRange(savedLoadingTips);
            }
            // The logo sprite is put back before ReleaseLoadingLogoSprite destroys the plugin's
            // logo sprite.
            RestoreLoadingLogo();
            ReleaseLoadingLogoSprite();
            RestoreSpinner();
            RestoreShading();
            DestroyLoadingCaption();
            // The teleport image lives under the bound Hud's loading screen, so it goes with this
            // binding. EnsureTeleportImage builds a new one on demand.
            if (teleportImage != null) Destroy(teleportImage.gameObject);
            teleportImage = null;
            teleportFitter = null;
            // No image shows the plugin's picture any more, so it is freed as well.
            ReleaseLoadingImage();
            loadingCurrentList = null;
            loadingDisplayTarget = null;
            // Cleared, so the next bind saves the originals afresh.
            boundHud = null;
            boundLoadingImage = null;
            savedLoadingSprite = null;
            savedLoadingTips = null;
        }

        private void LogLoadingHierarchyOnce(Hud hud)
        {
            // Verbose diagnostics only, once per session: names the loading screen's graphics, so
            // a changed layout (logo, shading layers) can be matched.
            if (loadingHierarchyLogged || !verboseDiagnostics.Value || hud.m_loadingScreen == null) return;
            loadingHierarchyLogged = true;
            // Passing true includes inactive children, so hidden layers are listed as well.
            Graphic[] graphics = hud.m_loadingScreen.GetComponentsInChildren<Graphic>(true);
            // At most 40 graphics are logged, so a large hierarchy does not flood the log.
            for (int i = 0; i < graphics.Length && i < 40; i++)
            {
                Graphic graphic = graphics[i];
                Image image = graphic as Image;
                Transform parent = graphic.transform.parent;
                Logger.LogInfo("Loading screen: graphic " + graphic.name + " (" + graphic.GetType().Name + ", parent=" + (parent != null ? parent.name : "none")
                    + ", active=" + graphic.gameObject.activeInHierarchy + ", enabled=" + graphic.enabled
                    + ", sprite=" + (image != null && image.sprite != null ? image.sprite.name : "n/a") + ").");
            }
        }

        /// <summary>
        /// Scans the root image folder and the three context sub-folders, then the tips file and
        /// the captions. Each part has its own error handling, so one failing does not stop the
        /// others.
        /// </summary>
        private void ReloadLoadingScreenFiles()
        {
            if (!loadingEnabled.Value) return;
            try
            {
                // GetFileName keeps the folder inside dataFolder, as CaptionsPath does.
                string folder = Path.Combine(dataFolder, Path.GetFileName(loadingImageFolder.Value ?? "loading_screens"));
                // Creates the root folder on first use. Sub-folders are not created, and a missing
                // one simply counts zero images.
                Directory.CreateDirectory(folder);
                string counts = string.Empty;
                foreach (LoadingContext context in new[] { LoadingContext.Join, LoadingContext.Respawn, LoadingContext.Teleport })
                {
                    string sub = LoadingSets.FolderFor(context);
                    // Builds the per-context part of the report, one sub-folder name and its count
                    // per entry, joined with commas.
                    counts += (counts.Length > 0 ? ", " : string.Empty) + sub + " " + RescanLoadingImages(Path.Combine(folder, sub), loadingContextImages[context]);
                }
                string report = "Loading screen: " + RescanLoadingImages(folder, loadingImageFiles) + " image(s) in " + folder + " (" + counts + ").";
                // Logged only when the folder or a count changes, not on every scan.
                if (report != lastLoadingFolderReport)
                {
                    lastLoadingFolderReport = report;
                    Logger.LogInfo(report);
                }
            }
            catch (Exception ex) { Logger.LogWarning("Loading screen: image folder scan failed: " + ex.Message); }
            // A separate try block, so tips still load when the image scan threw.
            try
            {
                // Only the file name of the setting is used, so the tips file is always in dataFolder.
                string path = Path.Combine(dataFolder, Path.GetFileName(loadingTipsFile.Value ?? "loading_tips.txt"));
                if (!File.Exists(path))
                {
                    // The template is written only when no file exists. It is then parsed in this
                    // same call like any user file.
                    File.WriteAllText(path, LoadingTipsFile.Template);
                    Logger.LogInfo("Loading screen: created a commented example tips file at " + path + ".");
                }
                FileInfo info = new FileInfo(path);
                // Parsed again only when the path, write time or length differs from the last load.
                // The stamp is recorded first, so a file that fails is not retried until it changes.
                if (loadedTipsPath != path || loadedTipsUtc != info.LastWriteTimeUtc || loadedTipsLength != info.Length)
                {
                    loadedTipsPath = path; loadedTipsUtc = info.LastWriteTimeUtc; loadedTipsLength = info.Length;
                    // 500 tips of 600 characters fit well within 512 KiB; a bigger file is not read.
                    if (info.Length > 512 * 1024)
                    {
                        Logger.LogWarning("Loading screen: tips file exceeds 512 KiB; ignored.");
                        // An empty custom list takes the place of the oversized file, so no custom
                        // tips are used until it changes.
                        customLoadingTips = new List<string>();
                    }
                    else
                    {
                        // Blank lines and # comments are skipped, as the template explains.
                        customLoadingTips = LoadingTipsFile.Parse(File.ReadAllText(path));
                        Logger.LogInfo("Loading screen: " + customLoadingTips.Count + " tip(s) loaded from " + Path.GetFileName(path) + ".");
                    }
                }
            }
            catch (Exception ex) { Logger.LogWarning("Loading screen: tips file read failed: " + ex.Message); }
            // Runs even when both blocks above failed.
            ReloadCaptionsFile();
        }

        // Scans one folder (not its sub-folders) for images. The list is changed in place and only
        // when the files differ, because the slideshow holds these very lists.
        private int RescanLoadingImages(string folder, List<string> list)
        {
            List<string> found = new List<string>();
            if (Directory.Exists(folder))
            {
                // Sub-folders are not entered, so the root scan does not pick up the context
                // images.
                foreach (string path in Directory.GetFiles(folder))
                {
                    // Files that failed to load this session stay out.
                    if (ImageLoader.IsImageFile(path) && !brokenLoadingImages.Contains(path)) found.Add(path);
                }
            }
            // Ordinal, case-insensitive order is the file-name order Sequential promises, and lets
            // SameFiles compare position by position.
            found.Sort(StringComparer.OrdinalIgnoreCase);
            if (!SameFiles(found, list))
            {
                list.Clear();
                list.AddRange(found);
            }
            return found.Count;
        }

        /// <summary>
        /// Composes from the saved vanilla tips rather than the game's current list, so repeated
        /// calls do not stack custom tips onto earlier output. The mode is passed by its enum name.
        /// </summary>
        private void ApplyLoadingTips(Hud hud)
        {
            if (hud.m_loadingTips == null || savedLoadingTips == null) return;
            var tips = LoadingTipsFile.Compose(savedLoadingTips, customLoadingTips, loadingTipsMode.Value.ToString());
            // An empty result leaves the game's list as it is.
            if (tips.Count == 0) return;
            hud.m_loadingTips.Clear();
            hud.m_loadingTips.AddRange(tips);
        }

        // Shows a context image. If a file vanished or fails to decode it is dropped from the list and the next
        // one takes its place, so a bad file cannot block loading for more than one frame.
        private bool ShowContextImage(LoadingContext context, Image target)
        {
            if (target == null) return false;
            IList<string> list = LoadingSets.Choose(context, loadingContextImages[context], loadingImageFiles);
            loadingCurrentContext = context;
            if (list == null)
            {
                loadingCurrentList = null;
                if (target == boundLoadingImage) RestoreLoadingSprite();
                ApplyLoadingCaption(null);
                return false;
            }
            return ShowImageAt(context, target, list, PickNextImage(context, list));
        }

        /// <summary>
        /// Returns an index into list. Sequential keeps the last index per context, starting at -1.
        /// Random draws from a shuffle deck kept per folder and stored on disk.
        /// </summary>
        private int PickNextImage(LoadingContext context, IList<string> list)
        {
            if (loadingImageOrder.Value == ImageOrderMode.Sequential)
            {
                int last;
                if (!loadingSequentialIndex.TryGetValue(context, out last)) last = -1;
                int next = LoadingSets.NextIndex(list.Count, last, true, loadingRandom);
                loadingSequentialIndex[context] = next;
                return next;
            }
            LoadDecksOnce();
            // Root images share one deck under the key "default"; context lists use their
            // sub-folder name.
            string folder = ReferenceEquals(list, loadingImageFiles) ? "default" : LoadingSets.FolderFor(context);
            LoadingSets.ShuffleDeck deck;
            if (!loadingDecks.TryGetValue(folder, out deck)) loadingDecks[folder] = deck = new LoadingSets.ShuffleDeck();
            // The deck stores file names only, so a rescan keeps the shuffle going.
            List<string> names = new List<string>(list.Count);
            foreach (string path in list) names.Add(Path.GetFileName(path));
            // The names are built in list order, so the returned position indexes list directly.
            int picked = deck.Next(names, loadingRandom);
            // Saved after every pick, including slideshow steps, so the shuffle continues after a
            // restart.
            SaveDecks();
            return picked;
        }

        /// <summary>
        /// Loads the stored decks the first time they are needed; null means not yet loaded. A file
        /// of 1 MiB or more is ignored, and so is an unreadable one, and a fresh shuffle starts.
        /// After this call loadingDecks is never null.
        /// </summary>
        private void LoadDecksOnce()
        {
            if (loadingDecks != null) return;
            try
            {
                string path = Path.Combine(dataFolder, DeckFileName);
                loadingDecks = File.Exists(path) && new FileInfo(path).Length < 1024 * 1024
                    ? LoadingSets.ParseDecks(File.ReadAllText(path))
                    : new Dictionary<string, LoadingSets.ShuffleDeck>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Loading screen: could not read " + DeckFileName + " (" + ex.Message + "); starting a new shuffle.");
                loadingDecks = new Dictionary<string, LoadingSets.ShuffleDeck>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A failed write is only logged. The decks in memory stay in use.
        /// </summary>
        private void SaveDecks()
        {
            try { File.WriteAllText(Path.Combine(dataFolder, DeckFileName), LoadingSets.FormatDecks(loadingDecks)); }
            catch (Exception ex) { Logger.LogWarning("Loading screen: could not save " + DeckFileName + ": " + ex.Message); }
        }

        /// <summary>
        /// Tries at most 8 entries. A failed entry is removed, which shifts the next file into the
        /// same index. An index past the end wraps to 0. For example, with 3 files, a failure at
        /// index 2 leaves 2 files, so index 2 becomes 0. The removal edits the shared list the
        /// slideshow also holds. A rescan can add the file back unless it was recorded as broken.
        /// </summary>
        private bool ShowImageAt(LoadingContext context, Image target, IList<string> list, int index)
        {
            for (int attempt = 0; attempt < 8 && list.Count > 0; attempt++)
            {
                if (index < 0 || index >= list.Count) index = 0;
                string path = list[index];
                if (LoadImageFile(path))
                {
                    target.sprite = loadingSprite;
                    ApplyLoadingFit(target, loadingTexture.width, loadingTexture.height);
                    loadingDisplayTarget = target;
                    loadingCurrentList = list;
                    // Unscaled time, so the slideshow keeps its pace when the game's time scale is
                    // changed.
                    loadingShownAt = Time.unscaledTime;
                    ApplyLoadingCaption(loadingImagePath);
                    return true;
                }
                // Unreadable now: drop it from the active list (kept on disk) and try the next one.
                list.RemoveAt(index);
            }
            // Every attempt failed or the list emptied. This is the same cleanup as having no list
            // at all.
            loadingCurrentList = null;
            if (target == boundLoadingImage) RestoreLoadingSprite();
            ApplyLoadingCaption(null);
            return false;
        }

        /// <summary>
        /// A repeat of the loaded path, compared case-insensitively, reuses the sprite without
        /// decoding again, as happens when a one-image list advances. The new texture and sprite
        /// are built before the old pair is released, so a failed load leaves the current image
        /// showing.
        /// </summary>
        private bool LoadImageFile(string path)
        {
            if (string.Equals(path, loadingImagePath, StringComparison.OrdinalIgnoreCase) && loadingSprite != null) return true;
            string error;
            Texture2D texture = ImageLoader.TryLoad(path, out error);
            if (texture == null)
            {
                Logger.LogWarning("Loading screen: skipped " + Path.GetFileName(path) + " (" + error + ").");
                // Only decode failures are recorded as broken. A failed sprite build is not.
                brokenLoadingImages.Add(path);
                return false;
            }
            Sprite sprite = ImageLoader.MakeSprite(texture, "ValhallaCompanion_LoadingScreen");
            if (sprite == null) { Destroy(texture); return false; }
            ReleaseLoadingImage();
            loadingTexture = texture;
            loadingSprite = sprite;
            loadingImagePath = path;
            Logger.LogInfo("Loading screen: showing " + Path.GetFileName(path) + " (" + texture.width + "x" + texture.height + ").");
            return true;
        }

        // The background gets Valheim's own sprite, aspect flag and layout back.
        private void RestoreLoadingSprite()
        {
            // With nothing bound there is nothing to restore.
            if (boundLoadingImage == null) return;
            boundLoadingImage.sprite = savedLoadingSprite;
            boundLoadingImage.preserveAspect = savedLoadingPreserveAspect;
            RestoreLoadingFitter();
        }

        private void ReleaseLoadingImage()
        {
            // Images still showing the plugin's sprite are pointed away from it first, so none
            // shows a destroyed sprite.
            if (loadingSprite != null)
            {
                if (boundLoadingImage != null && boundLoadingImage.sprite == loadingSprite) boundLoadingImage.sprite = savedLoadingSprite;
                // The teleport image has no original sprite of its own, so it is cleared instead.
                if (teleportImage != null && teleportImage.sprite == loadingSprite) teleportImage.sprite = null;
                Destroy(loadingSprite);
            }
            if (loadingTexture != null) Destroy(loadingTexture);
            loadingSprite = null;
            loadingTexture = null;
            loadingImagePath = null;
        }

        /// <summary>
        /// Screen state is polled on each call. The screen counts as up only while active and
        /// visibly faded in (alpha above 0.01). The teleport overlay opens and closes on changes of
        /// the teleport panel's state. The slideshow then advances only when the current image is
        /// on the target its context belongs to.
        /// </summary>
        private void UpdateLoadingScreenRuntime()
        {
            if (shuttingDown || pluginEnabled == null || !pluginEnabled.Value || !loadingEnabled.Value)
            {
                // Also closes an open teleport overlay when the feature is switched off or
                // shutdown starts.
                if (teleportScreenActive) EndTeleportScreen();
                return;
            }
            Hud hud = Hud.instance;
            if (hud == null || hud.m_loadingScreen == null) return;
            bool screenActive = hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha > 0.01f;
            bool teleporting = screenActive && hud.m_teleportingProgress != null && hud.m_teleportingProgress.activeInHierarchy;
            bool loadingScreen = screenActive && hud.m_loadingProgress != null && hud.m_loadingProgress.activeInHierarchy;
            if (teleporting && !teleportScreenActive) BeginTeleportScreen(hud);
            else if (!teleporting && teleportScreenActive) EndTeleportScreen();

            // The teleport overlay has its own image that opens with the screen and closes with it (where the
            // spawn image would otherwise stay up); the spawn images belong to the loading screen itself.
            bool onOwnTarget = loadingDisplayTarget != null && ((teleportScreenActive && loadingCurrentContext == LoadingContext.Teleport)
                || (loadingScreen && loadingCurrentContext != LoadingContext.Teleport && loadingDisplayTarget == boundLoadingImage));
            if (loadingCurrentList == null || !onOwnTarget) return;
            if (!LoadingSets.SlideDue(LoadingSets.SlideSeconds(loadingSlideshowSeconds.Value),
                loadingCurrentList.Count, loadingShownAt, Time.unscaledTime)) return;
            try { ShowImageAt(loadingCurrentContext, loadingDisplayTarget, loadingCurrentList, PickNextImage(loadingCurrentContext, loadingCurrentList)); }
            catch (Exception ex) { Logger.LogWarning("Loading screen: slideshow stopped: " + ex.Message); loadingCurrentList = null; }
        }

        // Opens the teleport overlay with a dedicated image behind the native DEEP NORSE text.
        private void BeginTeleportScreen(Hud hud)
        {
            // Set before the try, so a failure is not retried every frame and EndTeleportScreen
            // still runs when the panel closes.
            teleportScreenActive = true;
            try
            {
                BindLoadingHud(hud);
                ReloadLoadingScreenFiles();
                // Only images from the teleport sub-folder are used for the overlay. With none,
                // the vanilla teleport screen stays and no slideshow runs.
                if (loadingContextImages[LoadingContext.Teleport].Count == 0) { loadingCurrentList = null; return; }
                Image image = EnsureTeleportImage(hud);
                if (image == null) return;
                ApplyLoadingExtras(hud);
                bool ok = ShowContextImage(LoadingContext.Teleport, image);
                // The object is shown only when an image was actually loaded.
                image.gameObject.SetActive(ok);
            }
            catch (Exception ex) { Logger.LogWarning("Loading screen: teleport image failed: " + ex.Message); }
        }

        /// <summary>
        /// Hides the image but keeps it for the next teleport. Slideshow and caption are stopped
        /// only if the teleport context is current, so a spawn image's slideshow is not disturbed.
        /// </summary>
        private void EndTeleportScreen()
        {
            teleportScreenActive = false;
            if (teleportImage != null) teleportImage.gameObject.SetActive(false);
            if (loadingCurrentContext == LoadingContext.Teleport)
            {
                loadingCurrentList = null;
                HideLoadingCaption();
            }
        }

        // Dedicated teleport image: sibling of Valheim's shading layers in the loading screen, below the
        // teleporting progress panel, so Valheim's DEEP NORSE and animation sit in front of it.
        private Image EnsureTeleportImage(Hud hud)
        {
            // Built once per binding and reused. RestoreLoadingScreen destroys it.
            if (teleportImage != null) return teleportImage;
            Transform parent = hud.m_loadingScreen.transform;
            GameObject go = new GameObject("ValhallaCompanion_TeleportImage", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Stretches to fill the loading screen with no margins.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Transform progress = hud.m_teleportingProgress != null ? hud.m_teleportingProgress.transform : null;
            // Taking the panel's sibling index inserts the image just before the panel, so the
            // panel draws after it, on top. If the panel is not a direct child, the image goes
            // last.
            if (progress != null && progress.parent == parent) go.transform.SetSiblingIndex(progress.GetSiblingIndex());
            else go.transform.SetAsLastSibling();
            teleportImage = go.AddComponent<Image>();
            // Does not catch clicks or pointer events.
            teleportImage.raycastTarget = false;
            teleportFitter = go.AddComponent<AspectRatioFitter>();
            // Starts hidden until BeginTeleportScreen has a loaded image.
            go.SetActive(false);
            return teleportImage;
        }

        /// <summary>
        /// Cover uses an EnvelopeParent fitter with the texture's ratio. For example, 1920 x 1080
        /// gives about 1.778, so the image grows until it covers the screen and the overflow is cut
        /// off. Fit uses preserveAspect for letterboxing. Stretch uses neither. Images other than
        /// the two known targets are left alone.
        /// </summary>
        private void ApplyLoadingFit(Image target, int width, int height)
        {
            if (target == null || width <= 0 || height <= 0) return;
            ImageFitMode mode = loadingImageFit.Value;
            target.preserveAspect = mode == ImageFitMode.Fit;
            if (target == teleportImage)
            {
                if (teleportFitter == null) return;
                teleportFitter.aspectMode = mode == ImageFitMode.Cover ? AspectRatioFitter.AspectMode.EnvelopeParent : AspectRatioFitter.AspectMode.None;
                teleportFitter.aspectRatio = (float)width / height;
                teleportFitter.enabled = mode == ImageFitMode.Cover;
                return;
            }
            if (target != boundLoadingImage) return;
            // Logged once per session, to compare the game's layout with the chosen fit.
            if (!loadingLayoutLogged)
            {
                loadingLayoutLogged = true;
                RectTransform rt = boundLoadingImage.rectTransform;
                RectTransform parent = rt.parent as RectTransform;
                AspectRatioFitter existing = boundLoadingImage.GetComponent<AspectRatioFitter>();
                Logger.LogInfo("Loading screen layout: image=" + boundLoadingImage.name + " size=" + rt.rect.size
                    + " anchors=" + rt.anchorMin + "-" + rt.anchorMax + " parent=" + (parent == null ? "none" : parent.rect.size.ToString())
                    + " fitter=" + (existing == null ? "none" : existing.aspectMode.ToString()) + " fit=" + loadingImageFit.Value + ".");
            }
            if (mode == ImageFitMode.Cover)
            {
                // An existing fitter on the game's image is reused, with its mode and ratio saved;
                // otherwise one is added and marked for removal.
                if (loadingFitter == null)
                {
                    loadingFitter = boundLoadingImage.GetComponent<AspectRatioFitter>();
                    if (loadingFitter == null) { loadingFitter = boundLoadingImage.gameObject.AddComponent<AspectRatioFitter>(); loadingFitterAdded = true; }
                    else { loadingFitterAdded = false; savedFitterMode = loadingFitter.aspectMode; savedFitterRatio = loadingFitter.aspectRatio; }
                }
                loadingFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                loadingFitter.aspectRatio = (float)width / height;
                loadingFitter.enabled = true;
            }
            else RestoreLoadingFitter();
        }

        private void RestoreLoadingFitter()
        {
            // A fitter the plugin added is removed; Valheim's own gets its mode and ratio back.
            if (loadingFitter != null)
            {
                if (loadingFitterAdded) Destroy(loadingFitter);
                else { loadingFitter.aspectMode = savedFitterMode; loadingFitter.aspectRatio = savedFitterRatio; }
            }
            // Cleared even with no fitter, so the next Cover starts by looking again.
            loadingFitter = null;
            loadingFitterAdded = false;
        }

        /// <summary>
        /// Each option has its own try, so a failure in one does not skip the others.
        /// </summary>
        private void ApplyLoadingExtras(Hud hud)
        {
            try { ApplyLoadingLogo(hud); } catch (Exception ex) { Logger.LogWarning("Loading screen: logo option failed: " + ex.Message); }
            try { ApplySpinnerOption(hud); } catch (Exception ex) { Logger.LogWarning("Loading screen: spinner option failed: " + ex.Message); }
            try { ApplyShadingOption(hud); } catch (Exception ex) { Logger.LogWarning("Loading screen: shading option failed: " + ex.Message); }
        }

        /// <summary>
        /// The plugin's objects in this file carry this name prefix, which lets searches skip them.
        /// </summary>
        private bool IsOurLoadingObject(Transform t) { return t != null && t.name.StartsWith("ValhallaCompanion_", StringComparison.Ordinal); }

        /// <summary>
        /// Searches once per binding; BindLoadingHud resets the flag. It takes the first Image,
        /// inactive ones included, whose object or sprite name contains "logo", skipping the
        /// background and the plugin's objects. The result, found or not, is logged.
        /// </summary>
        private void FindLoadingLogo(Hud hud)
        {
            if (loadingLogoSearched) return;
            loadingLogoSearched = true;
            loadingLogoImage = null;
            foreach (Image image in hud.m_loadingScreen.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image == boundLoadingImage || IsOurLoadingObject(image.transform)) continue;
                string spriteName = image.sprite != null ? image.sprite.name : string.Empty;
                if (image.name.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 || spriteName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0)
                { loadingLogoImage = image; break; }
            }
            Logger.LogInfo("Loading screen: logo image " + (loadingLogoImage == null ? "not found" : "'" + loadingLogoImage.name + "' (sprite " + (loadingLogoImage.sprite != null ? loadingLogoImage.sprite.name : "none") + ")") + ".");
        }

        /// <summary>
        /// Keep undoes any earlier change. Hide disables the logo. Custom prefers LogoFile, then
        /// the [Branding] sprite.
        /// </summary>
        private void ApplyLoadingLogo(Hud hud)
        {
            LoadingLogoMode mode = loadingLogoMode.Value;
            if (mode == LoadingLogoMode.Keep) { RestoreLoadingLogo(); return; }
            FindLoadingLogo(hud);
            if (loadingLogoImage == null) return;
            // The originals are saved only on the first change, so the plugin's own sprite is
            // never recorded as the original.
            if (!loadingLogoChanged)
            {
                savedLoadingLogoSprite = loadingLogoImage.sprite;
                savedLoadingLogoAspect = loadingLogoImage.preserveAspect;
                savedLoadingLogoEnabled = loadingLogoImage.enabled;
                loadingLogoChanged = true;
            }
            if (mode == LoadingLogoMode.Hide) { loadingLogoImage.enabled = false; return; }
            Sprite custom = LoadLoadingLogoSprite() ?? logoSprite;
            if (custom == null)
            {
                Logger.LogInfo("Loading screen: Logo = Custom but neither LogoFile nor the [Branding] logo is available; logo kept.");
                RestoreLoadingLogo();
                return;
            }
            // Restores the saved enabled state in case an earlier Hide turned the logo off.
            loadingLogoImage.enabled = savedLoadingLogoEnabled;
            loadingLogoImage.sprite = custom;
            loadingLogoImage.preserveAspect = true;
        }

        // The optional loading_logo.png; reloaded when the file changes.
        private Sprite LoadLoadingLogoSprite()
        {
            // Only the file name of the setting is used, so the logo file stays in dataFolder.
            string path = Path.Combine(dataFolder, Path.GetFileName(loadingLogoFile.Value ?? "loading_logo.png"));
            if (!File.Exists(path)) return null;
            DateTime last = File.GetLastWriteTimeUtc(path);
            // The cached sprite is returned while the path and write time are unchanged.
            if (loadingLogoSprite != null && loadedLoadingLogoPath == path && loadedLoadingLogoUtc == last) return loadingLogoSprite;
            loadedLoadingLogoPath = path;
            loadedLoadingLogoUtc = last;
            string error;
            Texture2D texture = ImageLoader.TryLoad(path, out error);
            if (texture == null) { Logger.LogWarning("Loading screen: logo file skipped (" + error + ")."); return null; }
            Sprite sprite = ImageLoader.MakeSprite(texture, "ValhallaCompanion_LoadingLogo");
            if (sprite == null) { Destroy(texture); return null; }
            // The old logo is released only after the new one is built.
            ReleaseLoadingLogoSprite();
            loadingLogoTexture = texture;
            loadingLogoSprite = sprite;
            return sprite;
        }

        private void ReleaseLoadingLogoSprite()
        {
            // Points the logo back at its original before destroying the plugin's sprite, so it
            // never shows a destroyed sprite.
            if (loadingLogoImage != null && loadingLogoSprite != null && loadingLogoImage.sprite == loadingLogoSprite) loadingLogoImage.sprite = savedLoadingLogoSprite;
            if (loadingLogoSprite != null) Destroy(loadingLogoSprite);
            if (loadingLogoTexture != null) Destroy(loadingLogoTexture);
            loadingLogoSprite = null;
            loadingLogoTexture = null;
        }

        /// <summary>
        /// The sprite is put back only if it is one of the plugin's. The enabled state is always
        /// restored.
        /// </summary>
        private void RestoreLoadingLogo()
        {
            if (!loadingLogoChanged) return;
            if (loadingLogoImage != null)
            {
                if (loadingLogoImage.sprite == loadingLogoSprite
                    || (logoSprite != null && loadingLogoImage.sprite == logoSprite))
                {
                    loadingLogoImage.sprite = savedLoadingLogoSprite;
                    loadingLogoImage.preserveAspect = savedLoadingLogoAspect;
                }
                loadingLogoImage.enabled = savedLoadingLogoEnabled;
            }
            loadingLogoChanged = false;
        }

        /// <summary>
        /// Hides the indicator by setting a CanvasGroup's alpha to 0, leaving its object active. An
        /// existing group is reused; otherwise one is added and marked for removal.
        /// </summary>
        private void ApplySpinnerOption(Hud hud)
        {
            if (!loadingHideSpinner.Value) { RestoreSpinner(); return; }
            Component indicator = hud.m_loadingIndicator;
            if (indicator == null) return;
            if (spinnerGroup == null)
            {
                spinnerGroup = indicator.GetComponent<CanvasGroup>();
                spinnerGroupAdded = spinnerGroup == null;
                if (spinnerGroupAdded) spinnerGroup = indicator.gameObject.AddComponent<CanvasGroup>();
            }
            spinnerGroup.alpha = 0f;
        }

        /// <summary>
        /// An added group is destroyed. An existing one is set to full alpha.
        /// </summary>
        private void RestoreSpinner()
        {
            if (spinnerGroup == null) return;
            if (spinnerGroupAdded) Destroy(spinnerGroup);
            else spinnerGroup.alpha = 1f;
            spinnerGroup = null;
            spinnerGroupAdded = false;
        }

        private void ApplyShadingOption(Hud hud)
        {
            if (!loadingHideShading.Value) { RestoreShading(); return; }
            // Valheim darkens the background through its colour. The original is saved only on
            // the first change, so the plugin's white is never recorded as original.
            if (boundLoadingImage != null)
            {
                if (!loadingImageColorChanged) { savedLoadingImageColor = boundLoadingImage.color; loadingImageColorChanged = true; }
                // Keeps the original alpha and only whitens the colour.
                boundLoadingImage.color = new Color(1f, 1f, 1f, savedLoadingImageColor.a);
            }
            if (hud.m_loadingScreen == null) return;
            // Shading layers are images whose name says so. The background, the logo, the
            // plugin's objects and anything under the tip, spinner or progress panels are kept.
            string[] hints = { "shad", "vignette", "dark", "gradient", "overlay" };
            // IsChildOf is also true for the object itself, so these panels and everything under
            // them are kept.
            Component[] keep = { hud.m_loadingTip, hud.m_loadingIndicator,
                hud.m_loadingProgress != null ? hud.m_loadingProgress.transform : null,
                hud.m_teleportingProgress != null ? hud.m_teleportingProgress.transform : null };
            foreach (Graphic graphic in hud.m_loadingScreen.GetComponentsInChildren<Graphic>(true))
            {
                // Only enabled layers are taken, so restoring simply enables them again.
                if (!(graphic is Image || graphic is RawImage) || !graphic.enabled || graphic == boundLoadingImage || graphic == loadingLogoImage
                    || IsOurLoadingObject(graphic.transform) || hiddenShading.Contains(graphic)) continue;
                string lower = graphic.name.ToLowerInvariant();
                // Names are matched in lower case. For example, "BgDarken" becomes "bgdarken",
                // which contains "dark", and is hidden unless it lies under a kept panel.
                if (!Array.Exists(hints, h => lower.Contains(h)) || Array.Exists(keep, k => k != null && graphic.transform.IsChildOf(k.transform))) continue;
                graphic.enabled = false;
                hiddenShading.Add(graphic);
            }
            // The list of hidden layers is logged once per session.
            if (shadingLogged) return;
            shadingLogged = true;
            List<string> names = new List<string>();
            foreach (Graphic graphic in hiddenShading) names.Add(graphic.name);
            Logger.LogInfo("Loading screen: HideShading shows the image at full brightness and hides " + names.Count + " shading layer(s)"
                + (names.Count > 0 ? ": " + string.Join(", ", names.ToArray()) : string.Empty) + ".");
        }

        private void RestoreShading()
        {
            // Layers destroyed with their Hud are skipped.
            foreach (Graphic graphic in hiddenShading) if (graphic != null) graphic.enabled = true;
            // Emptied, so the next HideShading run collects the layers again.
            hiddenShading.Clear();
            // The colour is touched only if ApplyShadingOption changed it.
            if (!loadingImageColorChanged) return;
            if (boundLoadingImage != null) boundLoadingImage.color = savedLoadingImageColor;
            loadingImageColorChanged = false;
        }
    }
}

/*
 * Replaces Valheim's title-screen logo with a PNG from the plugin's data folder, puts the original
 * artwork back when asked, and each frame relabels the character-select buttons. ReloadLogo
 * decodes the file into an owned texture and sprite, and reloads only when the path, write time or
 * size differ from the last attempt. TryApplyNativeTitleLogo does nothing until that texture
 * exists; it then finds the main menu's "Logo" group, swaps the best-scoring Image (or else a
 * RawImage) to the custom art and disables competing logo graphics. The originals, and the enabled
 * state of every graphic it switches off, are saved so that RestoreNativeTitleLogo can undo all of
 * it and clear the tracking state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaL.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("seneaL.valheim.api", BepInDependency.DependencyFlags.HardDependency)]
    // Deathlink integration.
    [BepInDependency("MidnightsFX.Deathlink", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Identifier passed to the BepInPlugin attribute, together with the name and version
        /// below.
        /// </summary>
        public const string PluginGuid = "valhalla.menu.companion";
        public const string PluginName = "Valhalla Menu Companion";
        public const string PluginVersion = "2.0.1";

        /// <summary>
        /// Custom logo texture and sprite owned by the plugin; ReloadLogo destroys the previous
        /// pair only after the game graphic has been pointed at the new one.
        /// </summary>
        private Texture2D logo;
        private Sprite logoSprite;
        /// <summary>
        /// The game graphic now showing the custom logo. TryApplyNativeTitleLogo clears both fields
        /// before it picks a new target, so that path sets at most one of them.
        /// </summary>
        private Image nativeLogoImage;
        private RawImage nativeLogoRaw;
        /// <summary>
        /// Original sprite, texture and aspect flag of the replaced graphic, put back by
        /// RestoreNativeTitleLogo.
        /// </summary>
        private Sprite savedTitleSprite;
        private Texture savedTitleTexture;
        private bool savedTitlePreserveAspect;
        private float nextLogoProbe;
        private bool missingTitleLogoLogged;
        private bool missingLogoFileLogged;
        private bool logoHierarchyLogged;
        /// <summary>
        /// Logo group found under the main menu, kept together with the menu transform it was found
        /// in, so the hierarchy search reruns only when the menu object changes or the group stops
        /// being active.
        /// </summary>
        private Transform cachedTitleLogoRoot;
        private Transform cachedTitleMenu;
        /// <summary>
        /// With loadedLogoUtc and loadedLogoLength, this is the change key ReloadLogo compares
        /// against before decoding again.
        /// </summary>
        private string loadedLogoPath;

        private Button localButton;
        private Button characterPrimaryButton;
        private Button characterNewButton;
        private Button characterRemoveButton;
        private Button.ButtonClickedEvent savedStartClick;
        private Button.ButtonClickedEvent savedNewClick;
        private Button.ButtonClickedEvent savedRemoveClick;
        private Button.ButtonClickedEvent installedStartClick;
        private Button.ButtonClickedEvent installedNewClick;
        private Button.ButtonClickedEvent installedRemoveClick;
        private bool nativeSlotActionsMapped;
        private const string EnterRowIdentity = "\u0001ValhallaEnterRow";
        private float nextSlotLabelProbe;
        private int slotProbeCount;
        private bool hasStableCharacterCenters;
        private bool characterRefreshPending;
        private int characterRefreshTries;
        private int stableScreenWidth;
        private int stableScreenHeight;
        private float uiNextSearch;
        private float nextLayoutDiagnostic;
        private QuerySnapshot cachedEnterSnapshot;
        private string cachedEnterTitle;
        private string cachedEnterLabel;
        private bool cachedEnterShowsPlayers;
        private bool cachedEnterBelowTitle;
        private float nextVisibleLabelProbe;
        private int visibleLabelProbeCount;
        private TMP_Text activeVisibleStart;
        private Text activeLegacyStart;
        private float nextCharacterLookupLog;

          // Deathlink window styling config.
        private ConfigEntry<bool> deathlinkWindowEnabled = null!;
        private ConfigEntry<float> deathlinkTextScale = null!;
        private DeathlinkRestyle deathlinkRestyle = null!;
        private ConfigEntry<bool> tooltipsEnabled;
        private ConfigEntry<TooltipLinesMode> tooltipsMultipleLines;
        private ConfigEntry<string> tooltipsFile;
        private ConfigEntry<string> tooltipsColor;
        private string loadedTooltipPath;

        private ConfigEntry<bool> captionsEnabled;
        private ConfigEntry<string> captionsFile;
        private ConfigEntry<string> captionColor;
        private ConfigEntry<CaptionCorner> captionPosition;
        private ConfigEntry<int> captionFontSize;
        private string loadedCaptionsPath;
        private TextMeshProUGUI captionText;
        private bool captionErrorLogged;
        private bool captionOutlineApplied;
        private Material captionMaterial;

        private ConfigEntry<bool> loadingEnabled;
        private ConfigEntry<bool> loadingHideSpinner;
        private ConfigEntry<bool> loadingHideShading;
        private ConfigEntry<string> loadingImageFolder;
        private ConfigEntry<string> loadingTipsFile;
        private ConfigEntry<string> loadingLogoFile;
        private ConfigEntry<ImageOrderMode> loadingImageOrder;
        private ConfigEntry<TipsModeSetting> loadingTipsMode;
        private ConfigEntry<ImageFitMode> loadingImageFit;
        private ConfigEntry<LoadingLogoMode> loadingLogoMode;
        private ConfigEntry<float> loadingSlideshowSeconds;
        private string loadedTipsPath;
        private string lastLoadingFolderReport;

        private Texture2D loadingTexture;
        private Sprite loadingSprite;
        private string loadingImagePath;
        private Image loadingDisplayTarget;
        private IList<string> loadingCurrentList;
        private LoadingContext loadingCurrentContext;
        private float loadingShownAt;
        private Hud boundHud;
        private Image boundLoadingImage;
        private Sprite savedLoadingSprite;
        private bool savedLoadingPreserveAspect;
        private bool loadingImageColorChanged;
        private List<string> savedLoadingTips;
        private AspectRatioFitter loadingFitter;
        private bool loadingFitterAdded;
        private AspectRatioFitter.AspectMode savedFitterMode;
        private float savedFitterRatio;
        private bool loadingLayoutLogged;
        private bool loadingHierarchyLogged;
        private Image teleportImage;
        private AspectRatioFitter teleportFitter;
        private bool teleportScreenActive;
        private Image loadingLogoImage;
        private Sprite savedLoadingLogoSprite;
        private bool savedLoadingLogoAspect;
        private bool savedLoadingLogoEnabled;
        private bool loadingLogoChanged;
        private bool loadingLogoSearched;
        private Texture2D loadingLogoTexture;
        private Sprite loadingLogoSprite;
        private string loadedLoadingLogoPath;
        private CanvasGroup spinnerGroup;
        private bool spinnerGroupAdded;
        private bool shadingLogged;
        private static System.Reflection.FieldInfo firstSpawnField;

        // Shuffle memory for loading images.
        private Dictionary<string, LoadingSets.ShuffleDeck> loadingDecks;
        private const string DeckFileName = "loading_shuffle.txt";

        private bool menuBound;
        private bool menuLookHideLogged;
        private bool supportOverflowLogged;
        private bool menuArrayMismatchLogged;
        private string lastHiddenRowsLogged;
        private bool discordDuplicateLogged;
        private bool firstMenuModelInitialized;
        private bool startupIntroBlocked;
        private string hiddenRowsText;
        private List<MenuRowFilter.Rule> hiddenRowsParsed;

        private ConfigEntry<bool> menuAudioEnabled;
        private ConfigEntry<int> menuMasterVolume;
        private ConfigEntry<int> menuMusicLevel;
        private ConfigEntry<int> menuSfxVolume;
        private bool menuAudioApplied;
        private bool menuAudioLogged;
        private int menuAudioFrames;
        private float nextMenuAudioCheck;

        private ConfigEntry<bool> menuMusicEnabled;
        private ConfigEntry<string> menuMusicFolder;
        private ConfigEntry<ImageOrderMode> menuMusicOrder;
        private ConfigEntry<float> menuMusicStartSeconds;
        private ConfigEntry<int> menuMusicVolume;
        private string loadedMusicTimesPath;
        private string lastMusicFolderReport;
        private AudioClip nextMusicClip;
        private AudioClip playingMusicClip;
        private AudioClip previousMusicClip;
        private string nextMusicPath;
        private string playingMusicPath;
        private bool musicLoading;
        private bool musicApplyPending;
        private bool musicStartApplied;
        private MusicMan.NamedMusic menuMusicEntry;
        private AudioClip[] savedMenuClips;
        private bool savedMenuLoop;
        private bool savedMenuResume;
        private float savedMenuVolume;
        private bool musicStartupDone;
        private bool audioResetPending;
        private int musicGeneration;

        private static System.Reflection.MethodInfo getAudioClipMethod;
        private static System.Reflection.MethodInfo getContentMethod;
        private static System.Reflection.PropertyInfo downloadHandlerProp;
        private static System.Reflection.PropertyInfo errorProp;
        private static System.Reflection.MethodInfo sendRequestMethod;

        private static AccessTools.FieldRef<MusicMan, AudioSource> musicSourceRef;
        private static bool musicSourceResolved;

        private ConfigEntry<bool> pluginEnabled, logoEnabled, rulesRequireAcceptance, showRulesButton;
        private ConfigEntry<bool> skipStartupCinematic, hideMenuLook;
        private ConfigEntry<bool> discordEnabled, replaceOtherDiscordRows;
        private ConfigEntry<bool> supportEnabled, supportAskBeforeOpen;
        private ConfigEntry<bool> statusEnabled, statusShowPlayers, statusBelowTitle;
        private ConfigEntry<bool> rulesOptimizePageSpace;
        private ConfigEntry<string> hiddenMenuRows;
        private ConfigEntry<bool> quickConnectEnabled, rulesFeatureEnabled;
        private ConfigEntry<string> host, password, buttonTitle, discord, logoFilename,
                                    rulesFilename, rulesVersion,
                                    supportTitle, supportUrl, supportDescription;
        private ConfigEntry<int> port, statusQueryPort, statusPollSeconds, statusTimeoutMs,
                                 rulesLinesPerPage;
        private ConfigEntry<bool> verboseDiagnostics;
        private ConfigEntry<float> rulesNativeDialogScale;

        private string dataFolder;
        private bool previousEnabledSetting;
        private float nextReload;
        private Harmony harmony;

        private System.Reflection.EventInfo canvasRenderEvent;
        private Delegate canvasRenderHandler;

        internal static Plugin Instance;
        private bool startSceneActive;
        internal static string PendingPassword;
        internal static bool PendingPasswordActive;
        private static string pendingPasswordHost;
        private static int pendingPasswordPort;

        private object resizedNativeDialog;
        private object rulesSizingDialog;
        private float rulesSizingOriginalWidth;
        private float rulesSizingOriginalHeight;
        private float rulesSizingAppliedHeight;
        private bool rulesSizingLogComplete;
        private bool nativeResizeMissingLogged;

        private Dialog activeRulesDialog;
        private bool activeRulesDialogWasOpen;
        private bool rulesOpen, pendingJoin, readOnlyRules;
        private string displayedAgreementKey, displayedRulesDigest;
        private int rulesPageIndex;
        private bool rulesPageTransitioning;
        private string loadedRulesPath;
        private bool rulesAvailable;
        private bool missingRulesLogged;
        private bool joinQueuedAfterRules;
        private string queuedAgreementKey;

        private int statusRequestSequence, lastStartedStatusRequestId;
        private bool statusEndpointCacheReady;
        private string cachedStatusHostInput, cachedStatusAddress, cachedStatusTarget;
        private int cachedStatusGamePort, cachedStatusQueryPortOverride, cachedStatusQueryPort;
        private bool cachedStatusValid;
        private int queryWorkersActive;
        private int queryGeneration;
        /// <summary>
        /// Declared volatile, so any thread that reads it sees the latest write without a lock.
        /// </summary>
        private volatile bool shuttingDown;
        private float nextQueryTime;

        /// <summary>
        /// Maps each logo-like graphic disabled by SuppressOtherTitleLogoGraphics to its enabled
        /// state before the first suppression. RestoreNativeTitleLogo uses it to re-enable only
        /// graphics that were on.
        /// </summary>
        private readonly Dictionary<Graphic, bool> suppressedLogoGraphics = new Dictionary<Graphic, bool>();
        /// <summary>
        /// Original tints of the replaced Image or RawImage. While the custom logo is shown the
        /// tint is forced to white.
        /// </summary>
        private Color savedTitleImageColor = Color.white;
        private Color savedTitleRawColor = Color.white;
        private DateTime loadedLogoUtc;
        private long loadedLogoLength;

        /// <summary>
        /// Loads the configured logo into the logo and logoSprite fields. If the feature is off, it
        /// restores the game's artwork. If the file is missing, it releases any loaded logo. If the
        /// file is unchanged since the last attempt, it returns without work.
        /// </summary>
        private void ReloadLogo()
        {
            if (!logoEnabled.Value)
            {
                RestoreNativeTitleLogo();
                return;
            }
            try
            {
                // Path.GetFileName keeps only the last path segment, so "art/logo.png" or
                // "../logo.png" both resolve to "logo.png" inside dataFolder. A null setting falls
                // back to "logo.png".
                string path = Path.Combine(dataFolder, Path.GetFileName(logoFilename.Value ?? "logo.png"));
                if (!File.Exists(path))
                {
                    // Logged once per absence. The flag is cleared further down once the file
                    // exists again, so a later removal is reported anew.
                    if (!missingLogoFileLogged)
                    {
                        missingLogoFileLogged = true;
                        Logger.LogInfo("Branding: no logo at " + path + "; Valheim's title logo is kept.");
                    }
                    // Restore first, so the game graphic is not left pointing at the sprite and
                    // texture destroyed next. Clearing loadedLogoPath makes the file load again if
                    // it comes back with the same timestamp and size.
                    if (logo != null)
                    {
                        RestoreNativeTitleLogo();
                        if (logoSprite != null) Destroy(logoSprite);
                        Destroy(logo);
                        logoSprite = null;
                        logo = null;
                        loadedLogoPath = null;
                    }
                    return;
                }
                missingLogoFileLogged = false;

                var info = new FileInfo(path);
                // Example: editing and saving logo.png changes its LastWriteTimeUtc, so the key no
                // longer matches and the image is decoded again. Calling repeatedly with an
                // untouched file returns here.
                if (loadedLogoPath == path && loadedLogoUtc == info.LastWriteTimeUtc &&
                    loadedLogoLength == info.Length)
                {
                    return;
                }
                // The key is stored before decoding. A file that fails to decode is therefore not
                // retried on every call, only after it is modified.
                loadedLogoPath = path;
                loadedLogoUtc = info.LastWriteTimeUtc;
                loadedLogoLength = info.Length;

                string reason;
                Texture2D candidate = ImageLoader.TryLoad(path, out reason);
                if (candidate == null)
                {
                    Logger.LogWarning("Branding: logo skipped (" + reason + "); use a transparent RGBA PNG.");
                    return;
                }
                // If the sprite cannot be built, the freshly decoded texture is destroyed, since
                // nothing else references it.
                Sprite candidateSprite = ImageLoader.MakeSprite(candidate, "ValhallaCompanion_TitleLogo");
                if (candidateSprite == null)
                {
                    Logger.LogWarning("Branding: could not create the logo sprite.");
                    Destroy(candidate);
                    return;
                }

                // New assets are assigned and pushed into the live graphic before the old ones are
                // destroyed, so the displayed logo never refers to a destroyed object.
                Sprite oldSprite = logoSprite;
                Texture2D oldTexture = logo;
                logo = candidate;
                logoSprite = candidateSprite;

                if (nativeLogoImage != null)
                {
                    nativeLogoImage.sprite = logoSprite;
                }
                if (nativeLogoRaw != null)
                {
                    nativeLogoRaw.texture = logo;
                }

                if (oldSprite != null) Destroy(oldSprite);
                if (oldTexture != null) Destroy(oldTexture);
                // Resetting the probe time to zero lets the next time check pass at once.
                nextLogoProbe = 0f;
                Logger.LogInfo("Branding: loaded title logo (" + candidate.width + "x" + candidate.height + ").");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Logo file read failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a UI graphic is title-logo artwork. It matches a fixed set of object
        /// names case-insensitively, or an Image whose sprite name contains "logo" while the
        /// object's own name lacks "glow". Example: an object "TitleGlow" with sprite "logo_main"
        /// is rejected, and an object "Banner" with sprite "ValheimLogo_2" is accepted.
        /// </summary>
        private static bool LooksLikeLogoGraphic(Graphic graphic)
        {
            if (graphic == null) return false;

            string n = graphic.name ?? "";
            if (n.Equals("LOGO", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("AshlandsLogo", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("DeepNorthLogo", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("GameLogo", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("MainLogo", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("ValheimLogo", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            Image img = graphic as Image;
            if (img != null && img.sprite != null)
            {
                string sn = img.sprite.name ?? "";
                if (sn.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    n.IndexOf("glow", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the menu and all its descendants, including inactive ones, for transforms named
        /// "Logo" in any case. It returns the first whose subtree holds an Image passing
        /// LooksLikeLogoGraphic, otherwise the first "Logo" seen, otherwise null.
        /// </summary>
        private static Transform FindTitleLogoRoot(Transform menu)
        {
            if (menu == null) return null;

            Transform[] transforms = menu.GetComponentsInChildren<Transform>(true);
            Transform firstNamedLogo = null;
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                if (t == null || !string.Equals(t.name, "Logo", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (firstNamedLogo == null) firstNamedLogo = t;

                Image[] images = t.GetComponentsInChildren<Image>(true);
                for (int j = 0; j < images.Length; j++)
                {
                    Image img = images[j];
                    if (img != null && LooksLikeLogoGraphic(img))
                    {
                        return t;
                    }
                }
            }
            return firstNamedLogo;
        }

        /// <summary>
        /// Verbose-only dump of up to 24 graphics under the logo group. The flag is set before the
        /// null check, so the missing-group warning also appears only once.
        /// </summary>
        private void LogLogoCandidatesOnce(Transform root)
        {
            if (logoHierarchyLogged || !verboseDiagnostics.Value) return;
            logoHierarchyLogged = true;

            if (root == null)
            {
                Logger.LogWarning("Branding: no Logo group found within FejdStartup.m_mainMenu; active title hierarchy differs from the expected prefab.");
                return;
            }

            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            int logged = 0;
            for (int i = 0; i < graphics.Length && logged < 24; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic == null) break;
                logged++;
                Image image = graphic as Image;
                Logger.LogInfo("Branding: candidate " + graphic.name + " (" + graphic.GetType().Name +
                               ", active=" + graphic.gameObject.activeInHierarchy +
                               ", enabled=" + graphic.enabled +
                               ", sprite=" + (image != null && image.sprite != null ? image.sprite.name : "n/a") + ")");
            }
        }

        /// <summary>
        /// Disables every logo-like graphic under root except the target. An entry is recorded only
        /// the first time it is seen, so a second pass over a graphic this method already turned
        /// off cannot overwrite its saved true with false.
        /// </summary>
        private void SuppressOtherTitleLogoGraphics(Transform root, Graphic target)
        {
            if (root == null || target == null) return;

            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic other = graphics[i];
                if (other == null || other == target || !LooksLikeLogoGraphic(other))
                {
                    continue;
                }

                if (!suppressedLogoGraphics.ContainsKey(other))
                {
                    suppressedLogoGraphics.Add(other, other.enabled);
                }
                if (other.enabled) other.enabled = false;
            }
        }

        /// <summary>
        /// Puts the custom logo onto the game's title graphic. It runs only while the main menu is
        /// active and the character-select screen is not. Whichever graphic is already tracked gets
        /// its artwork re-asserted; otherwise a new target is chosen and its original look is
        /// saved.
        /// </summary>
        private void TryApplyNativeTitleLogo()
        {
            if (!pluginEnabled.Value || !logoEnabled.Value || logo == null || !OnMenu()) return;

            FejdStartup startup = FejdStartup.instance;
            if (startup == null || startup.m_mainMenu == null || !startup.m_mainMenu.activeInHierarchy) return;
            if (startup.m_characterSelectScreen != null && startup.m_characterSelectScreen.activeInHierarchy) return;

            try
            {
                Transform menu = startup.m_mainMenu.transform;
                if (cachedTitleMenu != menu ||
                    cachedTitleLogoRoot == null ||
                    !cachedTitleLogoRoot.gameObject.activeInHierarchy)
                {
                    cachedTitleMenu = menu;
                    cachedTitleLogoRoot = FindTitleLogoRoot(menu);
                }
                Transform root = cachedTitleLogoRoot;

                // If the tracked graphic no longer sits under the current logo group, for example
                // because the menu was rebuilt, its artwork is put back and tracking is cleared
                // before a new search.
                if ((nativeLogoImage != null && (root == null || !nativeLogoImage.transform.IsChildOf(root))) ||
                    (nativeLogoRaw != null && (root == null || !nativeLogoRaw.transform.IsChildOf(root))))
                {
                    RestoreNativeTitleLogo();
                }
                LogLogoCandidatesOnce(root);
                if (root == null) return;

                // Fast path for the graphic already replaced: the sprite is reassigned only if
                // something changed it, and any competing logo graphics that reappeared are
                // switched off again.
                if (nativeLogoImage != null && nativeLogoImage.gameObject.activeInHierarchy)
                {
                    if (nativeLogoImage.sprite != logoSprite) nativeLogoImage.sprite = logoSprite;
                    nativeLogoImage.enabled = true;
                    SuppressOtherTitleLogoGraphics(root, nativeLogoImage);
                    return;
                }

                if (nativeLogoRaw != null && nativeLogoRaw.gameObject.activeInHierarchy)
                {
                    if (nativeLogoRaw.texture != logo) nativeLogoRaw.texture = logo;
                    nativeLogoRaw.enabled = true;
                    SuppressOtherTitleLogoGraphics(root, nativeLogoRaw);
                    return;
                }

                // Neither tracked graphic is active here, so earlier changes are undone and both
                // fields cleared before a fresh target is chosen.
                RestoreNativeTitleLogo();

                Image bestImage = null;
                RawImage bestRaw = null;
                int bestScore = -1;
                Image[] images = root.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    Image image = images[i];
                    // Only active, enabled, logo-like Images with a sprite are candidates.
                    // Graphics inside a Button are skipped so that menu buttons are never
                    // restyled.
                    if (image == null || !image.gameObject.activeInHierarchy || !image.enabled ||
                        !LooksLikeLogoGraphic(image) || image.sprite == null) continue;
                    if (image.GetComponentInParent<Button>() != null) continue;

                    // Scores: "LOGO" gets 90, "DeepNorthLogo" 80, "AshlandsLogo" 70, any other
                    // match 50. The comparison is strict, so among equal scores the first in
                    // hierarchy order wins. Example: with AshlandsLogo (70) before LOGO (90), LOGO
                    // is chosen.
                    int score = 50;
                    if (image.name.Equals("LOGO", StringComparison.OrdinalIgnoreCase)) score += 40;
                    if (image.name.Equals("DeepNorthLogo", StringComparison.OrdinalIgnoreCase)) score += 30;
                    if (image.name.Equals("AshlandsLogo", StringComparison.OrdinalIgnoreCase)) score += 20;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestImage = image;
                        bestRaw = null;
                    }
                }

                // RawImages are considered only when no Image qualified. The first qualifying one
                // is taken, with no scoring.
                if (bestImage == null)
                {
                    RawImage[] raws = root.GetComponentsInChildren<RawImage>(true);
                    for (int i = 0; i < raws.Length; i++)
                    {
                        RawImage raw = raws[i];
                        if (raw == null || !raw.gameObject.activeInHierarchy || !raw.enabled ||
                            !LooksLikeLogoGraphic(raw) || raw.texture == null) continue;
                        if (raw.GetComponentInParent<Button>() != null) continue;
                        bestRaw = raw;
                        break;
                    }
                }

                if (bestImage != null)
                {
                    // Sprite, aspect flag and tint are saved before being overwritten.
                    // preserveAspect keeps a custom logo of any proportions undistorted, and white
                    // shows its colours untinted.
                    nativeLogoImage = bestImage;
                    savedTitleSprite = bestImage.sprite;
                    savedTitlePreserveAspect = bestImage.preserveAspect;
                    savedTitleImageColor = bestImage.color;
                    bestImage.sprite = logoSprite;
                    bestImage.preserveAspect = true;
                    bestImage.color = Color.white;
                    SuppressOtherTitleLogoGraphics(root, bestImage);
                    missingTitleLogoLogged = false;
                    Logger.LogInfo("Branding: replaced Valheim title logo Image '" + bestImage.name +
                                   "' and suppressed competing title-logo graphics.");
                }
                else if (bestRaw != null)
                {
                    nativeLogoRaw = bestRaw;
                    savedTitleTexture = bestRaw.texture;
                    savedTitleRawColor = bestRaw.color;
                    bestRaw.texture = logo;
                    bestRaw.color = Color.white;
                    SuppressOtherTitleLogoGraphics(root, bestRaw);
                    missingTitleLogoLogged = false;
                    Logger.LogInfo("Branding: replaced Valheim title RawImage '" + bestRaw.name + "'.");
                }
                else if (!missingTitleLogoLogged)
                {
                    missingTitleLogoLogged = true;
                    Logger.LogWarning("Branding: Logo group exists but has no active logo Image/RawImage; its visible artwork may be drawn elsewhere. Please send Branding lines from the log.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Branding: title logo replacement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes the swap, but only where the graphic still shows the plugin's sprite or texture;
        /// if something else replaced it, that change is left alone. Aspect and tint are reverted
        /// only while they still hold the values set on swap (true and white). Graphics are
        /// re-enabled only if they were originally enabled and are still off.
        /// </summary>
        private void RestoreNativeTitleLogo()
        {
            if (nativeLogoImage != null && nativeLogoImage.sprite == logoSprite)
            {
                nativeLogoImage.sprite = savedTitleSprite;
                if (nativeLogoImage.preserveAspect) nativeLogoImage.preserveAspect = savedTitlePreserveAspect;
                if (nativeLogoImage.color == Color.white) nativeLogoImage.color = savedTitleImageColor;
            }
            if (nativeLogoRaw != null && nativeLogoRaw.texture == logo)
            {
                nativeLogoRaw.texture = savedTitleTexture;
                if (nativeLogoRaw.color == Color.white) nativeLogoRaw.color = savedTitleRawColor;
            }

            foreach (KeyValuePair<Graphic, bool> pair in suppressedLogoGraphics)
            {
                if (pair.Key != null && pair.Value && !pair.Key.enabled) pair.Key.enabled = true;
            }
            // Clearing the map and the tracked fields lets the next TryApplyNativeTitleLogo call
            // start from the untouched game state.
            suppressedLogoGraphics.Clear();

            nativeLogoImage = null;
            nativeLogoRaw = null;
            savedTitleSprite = null;
            savedTitleTexture = null;
        }

        /// <summary>
        /// Unity calls LateUpdate every frame after all Update calls, so labels written here
        /// override text set earlier in the same frame. Relabeling happens only while both the
        /// local button and the primary character button are active.
        /// </summary>
        private void LateUpdate()
        {
            if (!pluginEnabled.Value || !OnMenu()) return;

            try
            {
                if (localButton != null && localButton.gameObject.activeInHierarchy &&
                    characterPrimaryButton != null && characterPrimaryButton.gameObject.activeInHierarchy)
                {
                    SetButtonLabel(characterPrimaryButton, buttonTitle.Value);
                    // When slot actions are mapped, the labels are shifted one button along: the
                    // new-character button reads "PLAY LOCAL", the remove button "NEW" and the
                    // local button "REMOVE". Otherwise only the local button is relabeled.
                    if (nativeSlotActionsMapped)
                    {
                        SetButtonLabel(characterNewButton, "PLAY LOCAL");
                        SetButtonLabel(characterRemoveButton, "NEW");
                        SetButtonLabel(localButton, "REMOVE");
                        PatchVisibleCharacterSlots(false);
                    }
                    else
                    {
                        SetButtonLabel(localButton, "PLAY LOCAL");
                        PatchVisibleCharacterStart();
                    }
                }

                // Unscaled time keeps the 8-second diagnostic interval running even when the
                // game's time scale is zero.
                if (verboseDiagnostics.Value && Time.unscaledTime > nextLayoutDiagnostic)
                {
                    nextLayoutDiagnostic = Time.unscaledTime + 8f;
                    LogLayoutSnapshot();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Late menu sync failed: " + ex.Message);
            }
        }
    }
}

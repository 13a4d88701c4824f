// Stand-in for the game's HUD loading screen (Hud: background image, shading layers, logo, tip,
// spinner, teleport overlay) and the running game's spawn state (Game).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public Image m_loadingImage;
    public TMP_Text m_loadingTip;
    public Image m_loadingIndicator;
    public GameObject m_loadingProgress;
    public GameObject m_teleportingProgress;
    public List<string> m_loadingTips = new List<string>
    {
        "Keep a fire burning in your shelter: rested vikings last longer.",
        "Repair your gear at a workbench before setting out.",
        "Carry a portal's worth of materials when you travel far."
    };
    private readonly System.Random tipRandom = new System.Random();

    private void Awake() { instance = this; }

    /// <summary>Puts the loading screen up: the spawn progress with a tip, or the teleport overlay.</summary>
    public void ShowLoadingScreen(bool teleporting)
    {
        m_loadingScreen.gameObject.SetActive(true);
        m_loadingScreen.alpha = 1f;
        m_loadingProgress.SetActive(!teleporting);
        m_teleportingProgress.SetActive(teleporting);
        if (!teleporting) ShuffleTips();
    }

    public void HideLoadingScreen()
    {
        m_loadingScreen.alpha = 0f;
        m_loadingScreen.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShuffleTips()
    {
        if (m_loadingTips.Count > 0) m_loadingTip.text = m_loadingTips[tipRandom.Next(m_loadingTips.Count)];
    }

    internal static void Create()
    {
        RectTransform root = Ui.Canvas("Hud", 10);
        Object.DontDestroyOnLoad(root.gameObject);
        var hud = root.gameObject.AddComponent<Hud>();
        RectTransform screen = Ui.Fill("LoadingScreen", root);
        hud.m_loadingScreen = screen.gameObject.AddComponent<CanvasGroup>();
        hud.m_loadingImage = Ui.Fill("Background", screen).gameObject.AddComponent<Image>();
        hud.m_loadingImage.sprite = Ui.MakeSprite("loading_default");
        // The background is drawn dimmed, then darkened further by two shading layers.
        hud.m_loadingImage.color = new Color(0.7f, 0.7f, 0.7f, 1f);
        Ui.Fill("Shading", screen).gameObject.AddComponent<Image>().sprite = Ui.MakeSprite("loading_shading");
        Ui.Fill("Vignette", screen).gameObject.AddComponent<Image>().sprite = Ui.MakeSprite("loading_vignette");
        Ui.Picture(screen, "Logo", "valheim_logo_small", 0, 400, 600, 200);
        RectTransform progress = Ui.Fill("LoadingProgress", screen);
        hud.m_loadingProgress = progress.gameObject;
        hud.m_loadingTip = Ui.Label(progress, "Tip", "", 0, -450, 26);
        hud.m_loadingIndicator = Ui.Picture(progress, "Spinner", "loading_spinner", 880, -460, 64, 64);
        RectTransform teleport = Ui.Fill("TeleportingProgress", screen);
        hud.m_teleportingProgress = teleport.gameObject;
        Ui.Label(teleport, "Text", "Teleporting", 0, 0, 48);
        Ui.Picture(teleport, "Swirl", "teleport_swirl", 0, 0, 400, 400);
        teleport.gameObject.SetActive(false);
        hud.HideLoadingScreen();
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_firstSpawn = true;

    private void Awake() { instance = this; }

    /// <summary>The player spawns: the first spawn after a join, or a respawn after death.</summary>
    public void BeginSpawn(bool firstSpawn)
    {
        m_firstSpawn = firstSpawn;
        Hud.instance.ShowLoadingScreen(false);
    }

    public void BeginTeleport() { Hud.instance.ShowLoadingScreen(true); }
}

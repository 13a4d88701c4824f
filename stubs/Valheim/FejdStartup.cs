// Stand-in for the game's title screen (FejdStartup: menu, Logo group, Settings panel, character
// screen, join start), its network handshake (ZNet), join data, cinematics and Localize.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_settingsPanel;
    public Button m_csStartButton;
    public Button m_csNewButton;
    public Button m_csRemoveButton;
    public string m_selectedCharacter = "Ragnar";
    private ServerJoinData m_queuedJoinServer;

    public static string ServerPassword { get; set; }

    private void Awake() { instance = this; }

    private void Start()
    {
        StartCoroutine(TryPlayIntroCinematic());
        ResetStartupMusic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TryPlayIntroCinematic()
    {
        yield return null;
        CinematicsManager.Play(CinematicType.Intro, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetStartupMusic()
    {
        MusicMan.instance.Reset();
        MusicMan.instance.TriggerMusic("menu");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowCharacterSelection()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(true);
    }

    private void HideCharacterSelection()
    {
        m_characterSelectScreen.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    private void ProceedJoinRequest(ServerJoinData data) { m_queuedJoinServer = data; }

    // The character screen's Start: a queued server is joined, else the local worlds open.
    private void OnCharacterStart()
    {
        if (m_queuedJoinServer == null)
        {
            Console.WriteLine("[game] world selection opened for " + m_selectedCharacter);
            return;
        }
        ServerJoinDataDedicated server = m_queuedJoinServer.Dedicated;
        m_queuedJoinServer = null;
        Console.WriteLine("[game] joining " + server.m_host + ":" + server.m_port + " as " + m_selectedCharacter);
        SceneManager.LoadScene("main");
    }

    internal static void Create()
    {
        RectTransform root = Ui.Canvas("StartGui", 0);
        var f = root.gameObject.AddComponent<FejdStartup>();
        RectTransform menu = Ui.Fill("MainMenu", root);
        f.m_mainMenu = menu.gameObject;
        RectTransform logo = Ui.Node("Logo", menu, 0, 300, 900, 300);
        Ui.Picture(logo, "LogoShadow", "valheim_logo_shadow", 6, -6, 900, 300);
        Ui.Picture(logo, "LOGO", "valheim_logo", 0, 0, 900, 300);
        Ui.Picture(logo, "LogoGlow", "valheim_logo_glow", 0, 0, 1000, 360);
        RectTransform list = Ui.Node("MenuList", menu, 0, -100, 300, 320);
        Ui.Button(list, "Start Game", 0, 120, f.ShowCharacterSelection);
        Ui.Button(list, "Settings", 0, 60, () => f.m_settingsPanel.SetActive(true));
        Ui.Button(list, "Cinematics", 0, 0, () => CinematicsManager.Play(CinematicType.Intro, false));
        Ui.Button(list, "Credits", 0, -60, () => Console.WriteLine("[game] credits rolling"));
        Ui.Button(list, "Quit", 0, -120, () => { Console.WriteLine("[game] quit requested"); Application.Quit(); });

        RectTransform settings = Ui.Node("SettingsPanel", root, 0, 0, 900, 700);
        settings.gameObject.SetActive(false);
        settings.gameObject.AddComponent<Settings>();
        Ui.Label(settings, "Title", "Settings", 0, 300, 40);
        Ui.Button(settings, "Back", 0, -300, () => f.m_settingsPanel.SetActive(false));
        f.m_settingsPanel = settings.gameObject;

        RectTransform cs = Ui.Fill("CharacterSelection", root);
        cs.gameObject.SetActive(false);
        Ui.Label(cs, "Title", "Select character", 0, 400, 40);
        Ui.Label(cs, "CharacterName", f.m_selectedCharacter, 0, 300, 48);
        // Start comes after New and Remove so that it draws over them; the column still puts it first.
        RectTransform column = Ui.Node("CharacterButtons", cs, 0, -150, 300, 400);
        f.m_csNewButton = Ui.Button(column, "NEW", 0, 0, () => Console.WriteLine("[game] character creation opened"));
        f.m_csRemoveButton = Ui.Button(column, "REMOVE", 0, 0, () => Console.WriteLine("[game] remove " + f.m_selectedCharacter + "? dialog opened"));
        f.m_csStartButton = Ui.Button(column, "START", 0, 0, f.OnCharacterStart);
        Ui.Button(column, "MANAGE SAVES", 0, 0, () => Console.WriteLine("[game] manage saves opened"));
        Ui.Button(column, "BACK", 0, 0, f.HideCharacterSelection);
        f.m_characterSelectScreen = cs.gameObject;
        f.LayoutCharacterButtons();
    }

    private void LateUpdate()
    {
        if (m_characterSelectScreen.activeInHierarchy) LayoutCharacterButtons();
    }

    // The character screen's column: Start on top, the other active buttons below it in order.
    private void LayoutCharacterButtons()
    {
        Transform start = m_csStartButton.transform;
        float y = 120f;
        ((RectTransform)start).anchoredPosition = new Vector2(0f, y);
        foreach (Transform child in start.parent)
            if (child != start && child.gameObject.activeSelf) ((RectTransform)child).anchoredPosition = new Vector2(0f, y -= 60f);
    }
}

// Translates its text's token in the real game; here the captions are already in English.
public class Localize : MonoBehaviour { }

public class Settings : MonoBehaviour
{
    public static Settings instance;
    private void OnEnable() { instance = this; }
    private void OnDisable() { if (ReferenceEquals(instance, this)) instance = null; }
}

public class ServerJoinDataDedicated
{
    public string m_host;
    public ushort m_port;
    public ServerJoinDataDedicated(string host, ushort port) { m_host = host; m_port = port; }
    public bool IsValid => !string.IsNullOrWhiteSpace(m_host) && m_port > 0;
}

public class ServerJoinData
{
    public enum ServerType { None, Dedicated }
    public ServerType m_type;
    public ServerJoinDataDedicated Dedicated { get; }
    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        Dedicated = dedicated;
        m_type = dedicated == null ? ServerType.None : ServerType.Dedicated;
    }
    public bool IsValid => m_type == ServerType.Dedicated && Dedicated.IsValid;
}

// The world scene's network session: the server's handshake reply arrives as it starts.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
        RPC_ClientHandshake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ClientHandshake()
    {
        Console.WriteLine(string.IsNullOrEmpty(FejdStartup.ServerPassword)
            ? "[game] handshake: no password, password dialog opens"
            : "[game] handshake: password supplied");
    }
}

public enum CinematicType { Intro, Outro }

public static class CinematicsManager
{
    // startupIntro marks the intro the title screen plays by itself as the game starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Play(CinematicType cinematic, bool startupIntro)
    {
        Console.WriteLine("[game] cinematic playing: " + cinematic);
        return true;
    }
}

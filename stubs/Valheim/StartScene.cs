// Stand-in for the game's start scene as Unity loads it: the game and audio managers, the HUD,
// the item prefabs and the title canvas, plus the "main" scene a join loads.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class StartScene
{
    /// <summary>Builds the "start" scene; call after Engine.Reset.</summary>
    public static void Build()
    {
        FejdStartup.ServerPassword = "";
        var main = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(main);
        main.AddComponent<AudioListener>();
        main.AddComponent<AudioSource>();
        main.AddComponent<Game>();
        main.AddComponent<AudioMan>();
        var music = main.AddComponent<MusicMan>();
        music.m_music.Add(new MusicMan.NamedMusic
        {
            m_name = "menu",
            m_clips = new[] { AudioClip.Create("menu_theme", 120 * 44100, 2, 44100, false) },
            m_loop = true,
            m_volume = 0.8f
        });
        // The player's saved levels, applied as the game starts.
        AudioListener.volume = PlatformPrefs.GetFloat("MasterVolume", 1f);
        MusicMan.m_masterMusicVolume = PlatformPrefs.GetFloat("MusicVolume", 1f);
        AudioMan.SetSFXVolume(PlatformPrefs.GetFloat("SfxVolume", 1f));
        Hud.Create();
        ItemDrop.CreatePrefabs();
        FejdStartup.Create();
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    // The world scene: the menu theme stops and the network session starts.
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "main") return;
        if (MusicMan.instance != null) MusicMan.instance.Reset();
        new GameObject("_NetSession").AddComponent<ZNet>();
    }
}

// Builds UI objects the way the game's prefabs hold them.
internal static class Ui
{
    internal static RectTransform Node(string name, Transform parent, float x, float y, float w, float h)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        if (parent != null) rt.SetParent(parent, false);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    internal static RectTransform Fill(string name, Transform parent)
    {
        var rt = Node(name, parent, 0, 0, 0, 0);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        return rt;
    }

    internal static RectTransform Canvas(string name, int order)
    {
        var rt = Node(name, null, 0, 0, 1920, 1080);
        rt.gameObject.AddComponent<Canvas>().sortingOrder = order;
        return rt;
    }

    internal static TextMeshProUGUI Label(Transform parent, string name, string text, float x, float y, float size)
    {
        var t = Node(name, parent, x, y, 800, size * 1.5f).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        return t;
    }

    internal static Sprite MakeSprite(string name)
    {
        var tex = new Texture2D(4, 4) { name = name };
        return Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
    }

    internal static Image Picture(Transform parent, string name, string sprite, float x, float y, float w, float h)
    {
        var image = Node(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
        if (sprite != null) image.sprite = MakeSprite(sprite);
        return image;
    }

    // A button: a plain backing plate, a TMP caption the Localize component translated, the click.
    internal static Button Button(Transform parent, string caption, float x, float y, UnityAction click)
    {
        var go = Node(caption.Replace(" ", ""), parent, x, y, 280, 48).gameObject;
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.AddComponent<Image>();
        Label(go.transform, "Text", caption, 0, 0, 28).gameObject.AddComponent<Localize>();
        button.onClick.AddListener(click);
        return button;
    }
}

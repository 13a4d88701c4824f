// Stand-in for the game's music manager (MusicMan), sound-effects volume (AudioMan) and its
// platform preferences (PlatformPrefs, kept in Unity's PlayerPrefs).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips;
        public float m_volume = 1f;
        public bool m_loop;
        public bool m_resume;
    }

    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    private AudioSource m_musicSource;
    private NamedMusic m_current;
    private readonly System.Random clipRandom = new System.Random();

    public AudioSource MusicSource => m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = GetComponent<AudioSource>();
    }

    // The source follows the entry's volume and the music slider while it plays.
    private void Update()
    {
        if (m_current != null) m_musicSource.volume = m_current.m_volume * m_masterMusicVolume;
    }

    /// <summary>Stops the music, so the next trigger starts its entry from the top.</summary>
    public void Reset()
    {
        m_current = null;
        m_musicSource.Stop();
    }

    public void TriggerMusic(string name)
    {
        NamedMusic music = m_music.Find(m => m.m_name == name);
        if (music == null || (music == m_current && m_musicSource.isPlaying)) return;
        m_current = music;
        m_musicSource.Stop();
        if (music.m_clips == null || music.m_clips.Length == 0) return;
        m_musicSource.clip = music.m_clips[clipRandom.Next(music.m_clips.Length)];
        m_musicSource.loop = music.m_loop;
        m_musicSource.volume = music.m_volume * m_masterMusicVolume;
        m_musicSource.Play();
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    private static float sfxVolume = 1f;

    private void Awake() { instance = this; }

    public static float GetSFXVolume() => sfxVolume;
    public static void SetSFXVolume(float volume) { sfxVolume = Mathf.Clamp01(volume); }
}

public static class PlatformPrefs
{
    public static float GetFloat(string key, float defaultValue) => PlayerPrefs.GetFloat(key, defaultValue);
}

// Stand-in for the game's environment, audio and content managers (EnvMan, EnvSetup, AudioMan, ZNet,
// ZNetScene, ObjectDB, StatusEffect, EffectList, ZSFX). AudioMan's Update writes the ambient, wind and
// ocean loops from the current weather every frame; EnvMan picks the weather (m_debugEnv when set) and
// day or night (m_debugTime when m_debugTimeOfDay). Fields marked as the stand-in's are set by the host.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class EnvSetup
{
    public string m_name;
    public bool m_isWet;
    public AudioClip m_ambientLoop;
    public float m_ambientVol;
    // The stand-in's: how loud the wind blows in this weather.
    public float m_windVol;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    const float DayLength = 1800f;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    // The stand-in's: the world's own weather and time of day (0 midnight, 0.5 noon).
    public string m_weather = "Clear";
    public float m_dayFraction = 0.5f;

    void Awake() { instance = this; }
    void Update() { m_dayFraction = (m_dayFraction + Time.unscaledDeltaTime / DayLength) % 1f; }

    public EnvSetup GetCurrentEnvironment()
    {
        string name = string.IsNullOrEmpty(m_debugEnv) ? m_weather : m_debugEnv;
        return m_environments.Find(e => e.m_name == name);
    }

    public static bool IsWet()
    {
        EnvSetup env = instance.GetCurrentEnvironment();
        return env != null && env.m_isWet;
    }

    public static bool IsNight()
    {
        float t = instance.m_debugTimeOfDay ? instance.m_debugTime : instance.m_dayFraction;
        return t < 0.25f || t > 0.75f;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    // How fast the game fades a loop towards its target volume, per second.
    const float FadeRate = 0.5f;

    AudioSource m_ambientLoopSource, m_windLoopSource, m_oceanAmbientSource;
    float m_ambientVol;
    // The stand-in's: how loud the sea is where the player stands.
    public float m_oceanVol = 0.3f;

    void Awake()
    {
        instance = this;
        m_ambientLoopSource = Loop("ambient loop", null);
        m_windLoopSource = Loop("wind loop", AudioClip.Create("wind", 44100 * 4, 1, 44100, false));
        m_oceanAmbientSource = Loop("ocean loop", AudioClip.Create("ocean", 44100 * 4, 1, 44100, false));
    }

    AudioSource Loop(string name, AudioClip clip)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        AudioSource s = go.AddComponent<AudioSource>();
        s.loop = true;
        s.volume = 0f;
        s.outputAudioMixerGroup = new AudioMixerGroup("Ambient");
        s.clip = clip;
        s.Play();
        return s;
    }

    void Update()
    {
        UpdateAmbientLoop();
        UpdateWindAmbience();
        UpdateOceanAmbiance();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAmbientLoop()
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        AudioClip clip = env != null ? env.m_ambientLoop : null;
        m_ambientVol = clip != null ? env.m_ambientVol : 0f;
        if (m_ambientLoopSource.clip != clip)
        {
            m_ambientLoopSource.clip = clip;
            m_ambientLoopSource.Play();
        }
        Fade(m_ambientLoopSource, m_ambientVol);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindAmbience()
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        Fade(m_windLoopSource, env != null ? env.m_windVol : 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateOceanAmbiance() { Fade(m_oceanAmbientSource, m_oceanVol); }

    static void Fade(AudioSource s, float target) { s.volume = Mathf.MoveTowards(s.volume, target, FadeRate * Time.unscaledDeltaTime); }

    public AudioListener GetActiveAudioListener()
    {
        return GameCamera.instance != null ? GameCamera.instance.gameObject.GetComponentInChildren<AudioListener>(false) : null;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // The stand-in's: whether this process is a dedicated server.
    public bool m_dedicated;

    void Awake() { instance = this; }
    public bool IsDedicated() { return m_dedicated; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p != null && p.name == name); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() { instance = this; }
}

public class StatusEffect : Object
{
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}

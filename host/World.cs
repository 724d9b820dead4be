// The game's part of the start: a small world for the mod to run in (the player, a camera with the
// listener, the weathers Clear and Rain, the sound prefabs as the game keeps them, clips as blank
// placeholder sounds), and the commands that run its frames, put the player in a situation and print
// what the game hears and shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Holds the scene the mod runs in; most commands change it without moving time, so the mod
    /// reacts, and State shows it, only after a wait has stepped frames.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// One frame is 20 ms: wait 1 steps 50 frames, and a 4 s clip lasts 200.
        /// </summary>
        public const float FrameSeconds = 0.02f;
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// These AudioMan fields are private; State reads them by reflection to print each loop's
        /// volume beside the game's own target.
        /// </summary>
        static readonly FieldInfo s_ambientVol = typeof(AudioMan).GetField("m_ambientVol", Private);
        static readonly FieldInfo s_ambientSrc = typeof(AudioMan).GetField("m_ambientLoopSource", Private);
        static readonly FieldInfo s_windSrc = typeof(AudioMan).GetField("m_windLoopSource", Private);
        static readonly FieldInfo s_oceanSrc = typeof(AudioMan).GetField("m_oceanAmbientSource", Private);

        readonly bool m_tweaks;
        readonly List<GameObject> m_creatures = new List<GameObject>();
        GameObject m_base;
        /// <summary>
        /// Kept apart from the Player because leave destroys it and join makes a new one, which
        /// takes this id.
        /// </summary>
        long m_playerId = 12345L;

        public Player Player { get; private set; }
        public GameCamera Camera { get; private set; }
        public EnvMan Env { get; }
        public AudioMan Audio { get; }

        /// <summary>
        /// GameRootPath comes before the loader because each plugin builds its config path from it
        /// while it is created; the plugins' Awake therefore runs before ZNet, EnvMan or AudioMan
        /// exist.
        /// </summary>
        public World(string gameDir, bool tweaks, bool beowulf, bool dedicated)
        {
            // The loader first, as the game starts it, then the world.
            Paths.GameRootPath = Path.GetFullPath(gameDir);
            m_tweaks = tweaks;
            // The other two load by name, so Assembly.Load throws at start when their flag is
            // given and the DLL cannot be found.
            var plugins = new List<Assembly> { typeof(DorroZo.DorroZoPlugin).Assembly };
            if (tweaks) plugins.Add(Assembly.Load("ZalneNexTweaks"));
            if (beowulf) plugins.Add(Assembly.Load("BeowulfVisuals"));
            Chainloader.Start(plugins.ToArray());

            Make<ZNet>("ZNet").m_dedicated = dedicated;
            Make<RandEventSystem>("RandEventSystem");
            Env = Make<EnvMan>("EnvMan");
            Env.m_environments.Add(new EnvSetup { m_name = "Clear", m_ambientLoop = Clip("meadows_day"), m_ambientVol = 0.4f, m_windVol = 0.3f });
            Env.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_ambientLoop = Clip("rain_loop"), m_ambientVol = 0.6f, m_windVol = 0.5f });
            Audio = Make<AudioMan>("AudioMan");
            BuildPrefabs();
            Join();
        }

        static T Make<T>(string name) where T : Component { return new GameObject(name).AddComponent<T>(); }

        /// <summary>
        /// 176400 samples at 44100 Hz make 4 s of mono; the clip bears its sound's name, which
        /// State prints.
        /// </summary>
        static AudioClip Clip(string name) { return AudioClip.Create(name, 44100 * 4, 1, 44100, false); }

        void BuildPrefabs()
        {
            ZNetScene scene = Make<ZNetScene>("ZNetScene");
            ObjectDB db = Make<ObjectDB>("ObjectDB");
            var sfx = new AudioMixerGroup("SFX");
            // With zsfx the clip goes into a ZSFX list, empty when clip is false, and the
            // AudioSource keeps no clip; without it the clip sits on the AudioSource. All sounds
            // output to the one SFX group.
            GameObject Sound(string name, bool zsfx, bool clip)
            {
                var go = new GameObject(name);
                AudioSource src = go.AddComponent<AudioSource>();
                src.outputAudioMixerGroup = sfx;
                if (zsfx) go.AddComponent<ZSFX>().m_audioClips = clip ? new[] { Clip(name) } : new AudioClip[0];
                else src.clip = Clip(name);
                return go;
            }
            // The child is not added to m_prefabs, so only a walk through the parent's children
            // finds it.
            GameObject Parent(string name, GameObject child)
            {
                var go = new GameObject(name);
                child.transform.SetParent(go.transform, false);
                return go;
            }

            foreach (string n in new[] { "sfx_wolf_haul", "sfx_greydwarf_idle", "sfx_troll_idle", "sfx_draugr_idle", "sfx_MeadBurp" })
                scene.m_prefabs.Add(Sound(n, true, true));
            // One with only a plain AudioSource clip, one with no clip at all; sfx_draugr_alerted is nowhere.
            scene.m_prefabs.Add(Sound("sfx_blob_idle", false, true));
            scene.m_prefabs.Add(Sound("sfx_greydwarf_alerted", true, false));
            // Seven sounds take indices 0 to 6 and these fillers 7 to 306, so the parents of the
            // nested sounds land at 307 and 308.
            for (int i = 0; i < 300; i++) scene.m_prefabs.Add(new GameObject("Prefab" + i.ToString(CultureInfo.InvariantCulture)));
            // Some only as a child of another prefab, one only in a status effect's effect list.
            scene.m_prefabs.Add(Parent("Troll", Sound("sfx_troll_footstep", true, true)));
            scene.m_prefabs.Add(Parent("Gjall", Sound("sfx_gjall_idle_vocals", true, true)));
            var cold = new StatusEffect { name = "Cold" };
            cold.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sound("sfx_fenring_howl", true, true) } };
            db.m_StatusEffects.Add(cold);
        }

        /// <summary>
        /// Each call makes a fresh Player and camera with the listener; join without leave leaves
        /// the old pair in the scene while the properties point at the new one.
        /// </summary>
        public void Join()
        {
            Player = Make<Player>("Player");
            Player.m_playerID = m_playerId;
            Player.m_localPlayer = Player;
            Camera = Make<GameCamera>("Main Camera");
            Camera.gameObject.AddComponent<AudioListener>();
        }

        /// <summary>
        /// Destroy only queues; the one frame at the end removes the objects and sends OnDestroy,
        /// after which Player and Camera compare equal to null.
        /// </summary>
        public void Leave()
        {
            foreach (GameObject go in m_creatures) Object.Destroy(go);
            m_creatures.Clear();
            if (m_base != null) Object.Destroy(m_base);
            if (Camera != null) Object.Destroy(Camera.gameObject);
            if (Player != null) Object.Destroy(Player.gameObject);
            Run(FrameSeconds);
        }

        /// <summary>
        /// Seconds round to whole frames: wait 0.005 gives 0.25, rounded to no frame at all.
        /// </summary>
        public void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / FrameSeconds); i < n; i++) Engine.Step(FrameSeconds);
        }

        /// <summary>
        /// Invariant culture, so 0.5 reads the same under any locale; bad text throws
        /// FormatException, which Do reports.
        /// </summary>
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static bool On(string s) { return s == "on" ? true : s == "off" ? false : throw new FormatException("on or off, not " + s); }

        /// <summary>
        /// A missing argument throws IndexOutOfRangeException and, like any other exception, is
        /// printed as a bad command, so one wrong line never stops the run.
        /// </summary>
        public void Do(string line)
        {
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#", StringComparison.Ordinal)) return;
            try
            {
                switch (a[0])
                {
                    case "wait": Run(F(a[1])); break;
                    case "weather": Env.m_weather = a[1]; break;
                    case "time": Env.m_dayFraction = F(a[1]); break;
                    // A percentage: health 25 with a maximum of 200 sets 50.
                    case "health": Player.SetHealth(Player.GetMaxHealth() * F(a[1]) / 100f); break;
                    case "roof": Player.UnderRoof = On(a[1]); break;
                    case "shelter": Player.m_inShelter = On(a[1]); break;
                    case "interior": Player.m_inInterior = On(a[1]); break;
                    case "base": Base(On(a[1])); break;
                    case "biome": Player.m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), a[1], true); break;
                    case "creature": Creature(a); break;
                    case "raid": RandEventSystem.instance.m_activeEvent = On(a[1]) ? new RandomEvent { m_name = "raid" } : null; break;
                    case "id": Player.m_playerID = m_playerId = long.Parse(a[1], CultureInfo.InvariantCulture); break;
                    // config SECTION KEY VALUE: words after the key join with single spaces into
                    // the value, parsed as the entry's type; a pair the mod never bound throws
                    // from First.
                    case "config": Chainloader.Plugins[DorroZo.DorroZoPlugin.GUID].Config[a[1], a[2]].SetSerializedValue(string.Join(" ", a.Skip(3))); break;
                    // Tweaks is NoInlining so its ZalneNexBalance types are bound only when it
                    // runs, and without --tweaks that assembly is never needed.
                    case "tweaks": if (m_tweaks) Tweaks(a); else Console.WriteLine("ZalneNexTweaks is not loaded (start with --tweaks)"); break;
                    case "leave": Leave(); break;
                    case "join": Join(); break;
                    case "state": State(); break;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception e) { Console.WriteLine("bad command '" + line + "': " + e.Message); }
        }

        /// <summary>
        /// The old workbench always goes first, so base on twice leaves one, placed where the
        /// player stands at that moment.
        /// </summary>
        void Base(bool on)
        {
            if (m_base != null) Object.Destroy(m_base);
            m_base = null;
            if (!on) return;
            m_base = new GameObject("Workbench");
            m_base.transform.position = Player.transform.position;
            m_base.AddComponent<EffectArea>();
        }

        // creature DISTANCE [target] [boss] [tamed], or creature none
        void Creature(string[] a)
        {
            // Any call but none adds one more, so several creatures can stand around the player at
            // once.
            if (a[1] == "none") { foreach (GameObject old in m_creatures) Object.Destroy(old); m_creatures.Clear(); return; }
            var go = new GameObject("Creature");
            // Along x by DISTANCE metres: creature 12 stands 12 m from the player.
            go.transform.position = Player.transform.position + new Vector3(F(a[1]), 0f, 0f);
            Character c = go.AddComponent<Character>();
            // Flags match whole words anywhere after the distance, in any order.
            c.m_boss = a.Contains("boss");
            c.m_tamed = a.Contains("tamed");
            go.AddComponent<BaseAI>().m_haveTarget = a.Contains("target");
            m_creatures.Add(go);
        }

        // tweaks exclude ID | tweaks lookonly ID | tweaks immersion on|off | tweaks none (no balance yet)
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Tweaks(string[] a)
        {
            // The other forms create a balance on first use and add to it, so earlier exclusions
            // stay until none.
            if (a[1] == "none") { ZalneNexBalance.Balance.Current = null; return; }
            ZalneNexBalance.Balance b = ZalneNexBalance.Balance.Current ?? (ZalneNexBalance.Balance.Current = new ZalneNexBalance.Balance());
            if (a[1] == "exclude") b.ImmersionExcludePlayers.Add(long.Parse(a[2], CultureInfo.InvariantCulture));
            else if (a[1] == "lookonly") b.SeasonsLookOnlyPlayers.Add(long.Parse(a[2], CultureInfo.InvariantCulture));
            else if (a[1] == "immersion") b.ImmersionEnabled = On(a[2]);
            else throw new FormatException("exclude, lookonly, immersion or none");
        }

        static string N(float f) { return f.ToString("0.000", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reports the world as the last frame left it: loops beside the game's targets, other
        /// playing sources with distance and low-pass cutoff, the listener's filter, and the GUI
        /// drawings.
        /// </summary>
        void State()
        {
            EnvSetup env = Env.GetCurrentEnvironment();
            // After leave the line reports no player and no camera instead of failing; health
            // shows as a whole percent, 0.5 as 50 %.
            Console.WriteLine("world: " + (env != null ? env.m_name : "?") + (EnvMan.IsWet() ? " (wet)" : "") + ", " + (EnvMan.IsNight() ? "night" : "day")
                + (Player != null ? ", health " + (Player.GetHealthPercentage() * 100f).ToString("0", CultureInfo.InvariantCulture) + " %, player " + Player.GetPlayerID() + ", " + Player.GetCurrentBiome() : ", no player")
                + (Camera != null ? "" : ", no camera"));
            var amb = (AudioSource)s_ambientSrc.GetValue(Audio);
            var wind = (AudioSource)s_windSrc.GetValue(Audio);
            var ocean = (AudioSource)s_oceanSrc.GetValue(Audio);
            Console.WriteLine("loops: ambient '" + (amb.clip != null ? amb.clip.name : "none") + "' " + N(amb.volume) + " (game " + N((float)s_ambientVol.GetValue(Audio))
                + "), wind " + N(wind.volume) + " (game " + N(env != null ? env.m_windVol : 0f) + "), ocean " + N(ocean.volume) + " (game " + N(Audio.m_oceanVol) + ")");
            AudioListener listener = Camera != null ? Camera.GetComponent<AudioListener>() : null;
            foreach (AudioSource s in AudioSource.All)
            {
                if (!s.isPlaying || s == amb || s == wind || s == ocean) continue;
                AudioLowPassFilter f = s.GetComponent<AudioLowPassFilter>();
                Console.WriteLine("playing '" + s.name + "': clip '" + s.clip.name + "', volume " + N(s.volume)
                    + (listener != null ? ", " + Vector3.Distance(s.transform.position, listener.transform.position).ToString("0.0", CultureInfo.InvariantCulture) + " m away" : "")
                    + (f != null ? ", low-pass " + f.cutoffFrequency.ToString("0", CultureInfo.InvariantCulture) + " Hz" : ""));
            }
            AudioLowPassFilter lf = listener != null ? listener.GetComponent<AudioLowPassFilter>() : null;
            Console.WriteLine("listener low-pass: " + (lf != null ? lf.cutoffFrequency.ToString("0", CultureInfo.InvariantCulture) + " Hz" : "none"));
            if (Engine.Drawn.Count == 0) Console.WriteLine("drawn: nothing");  // in the last frame
            foreach (Engine.Drawing d in Engine.Drawn)
            {
                // Only a Texture2D gives its uploaded pixels; alpha is read at the centre and the
                // corner, (32,32) and (0,0) for a 64x64 texture.
                var t = d.Texture as Texture2D;
                Console.WriteLine("drawn: " + d.Texture.width + "x" + d.Texture.height + " texture over " + d.Rect.width + "x" + d.Rect.height
                    + ", tint alpha " + N(d.Color.a) + (t != null ? ", alpha " + t.Uploaded(t.width / 2, t.height / 2).a + " in the middle, " + t.Uploaded(0, 0).a + " at the corner" : ""));
            }
        }
    }
}

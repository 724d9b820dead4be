using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace DorroZo
{
    internal sealed class RainOnRoof : Effect
    {
        /// <summary>Factor on the outdoor ambient loop at full blend under a roof.</summary>
        const float Duck = 0.3f;

        /// <summary>Loop volume of the roof rain source, scaled by the environment's ambient volume.</summary>
        const float LoopVolume = 0.9f;

        /// <summary>The roof rain is a low-passed rain loop so it reads as tapping overhead, not as outdoor rain.</summary>
        const float Cutoff = 700f;

        AudioSource m_src;

        /// <summary>Why the roof rain is (not) playing, for the debug window.</summary>
        internal string Note = "not needed yet";

        internal RainOnRoof() : base("RainOnRoof", "Under a roof while it rains: the open-air rain is quieter and a muffled rain-on-the-roof plays.") { }

        /// <summary>Is the roof rain source playing right now?</summary>
        internal bool Playing => m_src != null && m_src.isPlaying;

        /// <summary>This frame's volume of the roof rain source (0 when there is none).</summary>
        internal float Volume => m_src != null ? m_src.volume : 0f;

        internal override bool Busy => Playing;
        internal override bool Evaluate(Player p) => !Cond.Dead && Cond.Wet && Cond.UnderRoof && !Cond.Interior;

        internal override void Tick(GameCamera gc, Player p, float now, float dt)
        {
            // Applied before the early return, so the duck fades smoothly as Blend moves; at Blend
            // 0.5 the factor is 1 + (0.3 - 1) * 0.5 = 0.65.
            Ambience.AmbientFactor *= Mathf.Lerp(1f, Duck, Blend);

            if (Blend <= 0f)
            {
                // Volume is reset too, so a later Play does not start at the old level.
                if (Playing) { m_src.Stop(); m_src.volume = 0f; }
                return;
            }

            // The current environment's ambient loop, otherwise whatever the ambient source plays.
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            AudioClip rain = env != null && env.m_ambientLoop != null ? env.m_ambientLoop : (Ambience.AmbientSource != null ? Ambience.AmbientSource.clip : null);
            if (rain == null)
            {
                // Logged only when the note changes, not every frame.
                if (Note != "no rain clip") { Note = "no rain clip"; VLog.Info("ZalneNex Ambience: rain on the roof - the current environment has no ambient rain loop, nothing to play."); }
                return;
            }

            if (m_src == null)
            {
                m_src = Fx.NewSource("RoofRain", true, 0f);
                var lowPass = m_src.gameObject.AddComponent<AudioLowPassFilter>();
                lowPass.cutoffFrequency = Cutoff;
            }
            // Set only while still unset and only once the ambient source is known, so the roof
            // rain shares the ambient loop's mixer group.
            if (m_src.outputAudioMixerGroup == null && Ambience.AmbientSource != null) m_src.outputAudioMixerGroup = Ambience.AmbientSource.outputAudioMixerGroup;

            if (m_src.clip != rain)
            {
                m_src.clip = rain;
                Note = $"'{rain.name}' (environment {(env != null ? env.m_name : "?")}) low-passed at {Cutoff.ToString("0", CultureInfo.InvariantCulture)} Hz";
                VLog.Info($"ZalneNex Ambience: rain on the roof uses {Note}.");
            }
            // Falls back to 0.5 when the environment gives no positive volume. Example: Blend 1
            // and ambient volume 0.5 give 1 * 0.9 * 0.5 = 0.45.
            float environmentVol = env != null && env.m_ambientVol > 0f ? env.m_ambientVol : 0.5f;
            m_src.volume = Blend * LoopVolume * environmentVol;
            if (!m_src.isPlaying) m_src.Play();
        }

        internal override void TearDown()
        {
            if (m_src != null) { m_src.Stop(); m_src.volume = 0f; }
        }
    }

    /// <summary>
    /// Sheltered, in an interior or under a roof in a base: the ambient, wind and ocean loops are turned
    /// down by the blended factor.
    /// </summary>
    internal sealed class IndoorQuiet : Effect
    {
        /// <summary>How much quieter indoor ambience is than vanilla's (1.0 = no change, 0.4 = 60 % quieter).</summary>
        const float Duck = 0.4f;

        internal IndoorQuiet() : base("IndoorQuiet", "In a building or dungeon: wind, sea and outdoor ambience 60 % quieter (fires unchanged).") { }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so being in a base counts only together with a roof.
        /// </summary>
        internal override bool Evaluate(Player p) => !Cond.Dead && (Cond.Sheltered || Cond.Interior || Cond.InBase && Cond.UnderRoof);

        internal override void Tick(GameCamera gc, Player p, float now, float dt)
        {
            // All three loops share one factor; at full blend each is 0.4 of what it was, on top
            // of any roof-rain duck already multiplied in.
            float f = Mathf.Lerp(1f, Duck, Blend);
            Ambience.AmbientFactor *= f;
            Ambience.WindFactor *= f;
            Ambience.OceanFactor *= f;
        }

        internal override void TearDown() { }
    }

    /// <summary>
    /// At night outdoors, every 90 to 240 seconds, a creature sound of the current biome plays 60 to 120 m
    /// away, low-passed — unless a raid, a boss or a fight nearby holds it back.
    /// </summary>
    internal sealed class DistantNightSounds : Effect
    {
        const float MinGap = 90f, MaxGap = 240f, Retry = 15f;
        const float Near = 60f, Far = 120f, Never = 50f;
        const float Cutoff = 2200f;
        /// <summary>No sound while a creature this close has a target.</summary>
        const float CombatRange = 40f;
        const float BossRange = 150f;

        AudioSource m_src;

        bool m_forceNow;

        /// <summary>Distant sounds started so far (for the debug window).</summary>
        internal int Plays;

        /// <summary>Distance from the listener to the last started variant, in metres (for the debug window).</summary>
        internal float LastDistance;
        float m_next = -1f;

        /// <summary>Why the timer is (not) running, shown in the debug window while an acceptance test waits.</summary>
        internal string Note = "none yet";

        static readonly string[] s_meadows = { "sfx_greydwarf_idle", "sfx_wolf_haul" };
        static readonly string[] s_forest  = { "sfx_troll_idle", "sfx_troll_footstep", "sfx_greydwarf_alerted", "sfx_greydwarf_idle" };
        static readonly string[] s_swamp   = { "sfx_draugr_idle", "sfx_draugr_alerted", "sfx_blob_idle" };
        static readonly string[] s_cold    = { "sfx_wolf_haul", "sfx_fenring_howl" };
        static readonly string[] s_plains  = { "sfx_wolf_haul", "sfx_troll_idle" };
        static readonly string[] s_mist     = { "sfx_gjall_idle_vocals", "sfx_wolf_haul" };

        internal DistantNightSounds() : base("DistantNightSounds", "At night outdoors: now and then a far-off howl, roar or groan (sound only).") { }

        /// <summary>Skip the wait so the next tick tries to play a sound at once (self-test only).</summary>
        internal void ForceNowForTest() { m_forceNow = true; }

        internal bool HasSource => m_src != null;

        /// <summary>The night sounds for a biome (null for a biome without any).</summary>
        internal string[] SoundsFor(Heightmap.Biome b) => For(b);

        /// <summary>Is a distant sound still playing?</summary>
        internal bool Playing => m_src != null && m_src.isPlaying;

        /// <summary>This frame's volume of the distant sound source (0 when there is none).</summary>
        internal float Volume => m_src != null ? m_src.volume : 0f;

        /// <summary>World position of the distant sound source (for position-teleport debugging).</summary>
        internal Vector3 Position => m_src != null ? m_src.transform.position : Vector3.zero;

        internal override bool Busy => Playing;

        internal override bool Evaluate(Player p)
        {
            return !Cond.Dead && Cond.Night && !Cond.UnderRoof && !Cond.Sheltered && !Cond.Interior && !Cond.InBase;
        }

        static string[] For(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return s_meadows;
                case Heightmap.Biome.BlackForest: return s_forest;
                case Heightmap.Biome.Swamp:   return s_swamp;
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth: return s_cold;
                case Heightmap.Biome.Plains:  return s_plains;
                case Heightmap.Biome.Mistlands: return s_mist;
            }
            return null;
        }

        internal override void Tick(GameCamera gc, Player p, float now, float dt)
        {
            // A playing sound stays between Never and Far metres from the camera.
            if (Playing)
            {
                Vector3 toSrc = m_src.transform.position - gc.transform.position;
                // The 0.01 lower bound keeps normalized away from a near-zero vector when the
                // source sits on the camera.
                float d2 = toSrc.sqrMagnitude;
                if (d2 < Never * Never && d2 > 0.01f)
                    m_src.transform.position = gc.transform.position + toSrc.normalized * Never;
                else if (d2 > Far * Far)
                    m_src.transform.position = gc.transform.position + toSrc.normalized * Far;
            }

            bool immediate = m_forceNow;
            m_forceNow = false;
            if (!Want)
            {
                // The reason is written only for a forced try, so the debug window explains why it
                // did nothing.
                if (immediate) Note = "not now (day, indoors, in a base, dead or switched off)";
                return;
            }
            // Resets the timer when unset, or when it lies further ahead than any real gap allows,
            // for example after the game clock jumps back.
            if (m_next < 0f || m_next > now + MaxGap + 1f) m_next = now + UnityEngine.Random.Range(MinGap, MaxGap);
            if (!immediate && now < m_next) return;

            string blocked = Blocked(p);
            // A held sound is tried again after Retry seconds rather than after a full gap.
            if (blocked != null) { m_next = now + Retry; Note = $"held: {blocked}"; return; }

            // The gap restarts before the pool is checked, so a biome without sounds waits a full
            // gap before trying again.
            m_next = now + UnityEngine.Random.Range(MinGap, MaxGap);
            string[] pool = For(Cond.Biome);
            if (pool == null) { Note = $"no sound for {Cond.Biome}"; return; }

            // Draw from the biome's pool, from a random start, until one resolves to a clip.
            string name = null;
            AudioClip clip = null;
            int start = UnityEngine.Random.Range(0, pool.Length);
            // Each pool entry is tried at most once; ClipOf may start the prefab scan, so a later
            // try can find what this one missed.
            for (int k = 0; k < pool.Length && clip == null; k++)
            {
                name = pool[(start + k) % pool.Length];
                clip = Fx.ClipOf(name);
            }
            if (clip == null) { Note = $"no playable sound for {Cond.Biome} ({string.Join(", ", pool)})"; m_next = now + Retry; return; }

            if (m_src == null)
            {
                m_src = Fx.NewSource("DistantNight", false, 1f);
                m_src.rolloffMode = AudioRolloffMode.Linear;
                m_src.minDistance = 5f;
                m_src.maxDistance = 300f;
                m_src.spread = Near;
                var lowPass = m_src.gameObject.AddComponent<AudioLowPassFilter>();
                lowPass.cutoffFrequency = Cutoff;
            }

            // A random point Near to Far metres from the camera, up to 10 m above it.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float hRadius = UnityEngine.Random.Range(Near, Far);
            float vOffset = UnityEngine.Random.Range(0f, 10f);
            // Keeps the straight-line distance at hRadius: with hRadius 60 and vOffset 10 the
            // horizontal run is sqrt(3600 - 100), about 59.2 m, still 60 m in all.
            float horizontal = Mathf.Sqrt(hRadius * hRadius - vOffset * vOffset);
            Vector3 cam = gc.transform.position;
            Vector3 pos = cam + new Vector3(Mathf.Cos(angle) * horizontal, vOffset, Mathf.Sin(angle) * horizontal);
            m_src.transform.position = pos;
            // Stays null until ZNetScene exists and a probe prefab has a mixer group.
            if (m_src.outputAudioMixerGroup == null) m_src.outputAudioMixerGroup = Fx.SfxGroup();
            m_src.clip = clip;
            m_src.pitch = UnityEngine.Random.Range(0.9f, 1.05f);
            m_src.volume = UnityEngine.Random.Range(0.25f, 0.4f);
            m_src.Play();
            Plays++;
            LastDistance = Vector3.Distance(cam, pos);
            Note = $"{name} ('{clip.name}') {LastDistance.ToString("0", CultureInfo.InvariantCulture)} m away, {Cond.Biome}";
        }

        /// <summary>A reason not to start a sound right now, or null.</summary>
        static string Blocked(Player p)
        {
            // A test override: 1 forces a combat hold, 0 skips every check; only a negative value
            // runs the real checks.
            if (Cond.TestCombat >= 0) return Cond.TestCombat == 1 ? "combat (test)" : null;
            if (RandEventSystem.instance != null && RandEventSystem.instance.GetActiveEvent() != null) return "raid";

            Vector3 ppos = p.transform.position;
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                float d2 = (c.transform.position - ppos).sqrMagnitude;
                // Bosses block within 150 m whether or not they have a target; other creatures
                // need a target and must be within 40 m.
                if (c.IsBoss() && d2 < BossRange * BossRange) return "boss";
                // Tamed creatures never hold the sound back, even with a target.
                if (d2 > CombatRange * CombatRange || c.IsTamed()) continue;
                BaseAI ai = c.GetBaseAI();
                if (ai != null && ai.HaveTarget()) return "combat";
            }
            return null;
        }

        internal override void TearDown()
        {
            if (m_src != null) m_src.Stop();
        }
    }
}

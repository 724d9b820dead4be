using UnityEngine;

namespace DorroZo
{
    /// <summary>
    /// Under 25 % health the player's pulse comes through: a heartbeat thump over the mix, dark
    /// creeping edges on the screen and a low-pass so the rest of the sound goes muffled.
    ///
    /// The muffle sits on the active AudioListener, and only when that listener has no low-pass
    /// filter of its own yet; one it already carries is left alone.
    /// </summary>
    internal sealed class LowHealthHeartbeat : Effect
    {
        private const float OnBelow = 0.25f;       // opens under a quarter of your HP ...
        private const float OffAbove = 0.30f;      // ... and the hysteresis gap keeps it from flickering at the line

        private bool m_low;

        private AudioSource m_src;
        private AudioClip m_thump;
        private float m_nextBeat;
        private const float BeatVolume = 0.60f;

        private AudioLowPassFilter m_muffle;
        private AudioListener m_muffleListener;
        private const float MuffleCutoff = 2600f;

        private Texture2D m_tex;
        private const float VignetteMax = 0.6f;

        internal float Strength;
        internal float VignetteAlpha;
        internal int Beats;
        internal string MuffleNote = "not needed yet";

        internal LowHealthHeartbeat() : base("LowHealthHeartbeat", "Below 25 % health: heartbeat, dark screen edges and muffled sound.") { }

        internal bool MuffleOn { get { return m_muffle != null; } }
        internal float MuffleCutoffNow { get { return m_muffle != null ? m_muffle.cutoffFrequency : 22000f; } }
        internal bool Playing { get { return m_src != null && m_src.isPlaying; } }

        internal override bool Busy { get { return MuffleOn || Playing || VignetteAlpha > 0f; } }
        internal override bool WantsGui { get { return VignetteAlpha > 0.001f; } }

        internal override bool Evaluate(Player p)
        {
            // off once dead
            m_low = !Cond.Dead && (m_low ? Cond.Hp <= OffAbove : Cond.Hp < OnBelow);
            return m_low;
        }

        internal override void Tick(GameCamera gc, Player p, float now, float dt)
        {
            // InverseLerp runs from OffAbove down to 0.05, so Hp 0.30 gives 0 and Hp 0.05 or lower
            // gives 1; Hp 0.175 gives 0.5.
            float danger = Mathf.Clamp01(Mathf.InverseLerp(OffAbove, 0.05f, Cond.Hp));   // 0 at the line, 1 nearly gone
            // Even at the threshold the effect starts at 40 % of the blend, so it never ramps in
            // from nothing. At danger 0.5 with full blend, k is 0.7 and VignetteAlpha is 0.42.
            float k = Blend * Mathf.Lerp(0.4f, 1f, danger);                              // the blend eases it in and out
            Strength = k;
            VignetteAlpha = k * VignetteMax;

            // Once the blend has eased out, the vignette is zeroed and the listener filter is
            // destroyed, so Busy can fall to false.
            if (k <= 0.0001f)
            {
                VignetteAlpha = 0f;
                RemoveMuffle();
                return;
            }

            Muffle(k);

            // the heartbeat: faster and firmer as it gets worse
            float unscaledNow = Time.unscaledTime;
            if (unscaledNow < m_nextBeat) return;

            // The interval comes from beats per minute: 68 bpm at the line (about 0.88 s) and 112
            // bpm at danger 1 (about 0.54 s). The 0.5 s clip still fits inside the shortest gap.
            m_nextBeat = unscaledNow + (60f / Mathf.Lerp(68f, 112f, danger));

            if (m_thump == null) m_thump = MakeThump();
            if (m_src == null)
            {
                m_src = Fx.NewSource("Heartbeat", false, 0f);
                // The source skips listener effects, so the low-pass added in Muffle never muffles
                // the beat itself.
                m_src.bypassListenerEffects = true;   // never under the muffle
            }
            if (m_src.outputAudioMixerGroup == null) m_src.outputAudioMixerGroup = Fx.SfxGroup();

            m_src.clip = m_thump;
            m_src.volume = BeatVolume * k;
            m_src.Play();
            Beats++;
        }

        /// <summary>
        /// The "lub-dub" - two low sine bodies under a fast envelope, mono, 0.5 s. Made-up sound,
        /// noted in the log.
        /// </summary>
        private static AudioClip MakeThump()
        {
            const int rate = 22050;
            // Half a second of mono samples: 11025 at 22050 Hz.
            const int n = rate / 2;
            float[] s = new float[n];

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;

                // lub: 60 Hz body that dies quickly
                float a = t < 0.16f
                    ? Mathf.Sin(2f * Mathf.PI * 60f * t) * Mathf.Exp(-t / 0.045f) * Mathf.Clamp01(t / 0.004f)
                    : 0f;

                // dub: 50 Hz, starts 200 ms in, a little lower
                float u = t - 0.20f;
                // The dub starts at 0.20 s and lasts 0.15 s, so it ends at 0.35 s, inside the 0.5
                // s buffer. Both parts get a 4 ms attack ramp to avoid a click.
                float b = (u >= 0f && u < 0.15f)
                    ? 0.7f * Mathf.Sin(2f * Mathf.PI * 50f * u) * Mathf.Exp(-u / 0.040f) * Mathf.Clamp01(u / 0.004f)
                    : 0f;

                // The lub and dub never overlap in time, so the 0.9 scale keeps the peak below
                // full scale.
                s[i] = (a + b) * 0.9f;
            }

            AudioClip c = AudioClip.Create("DorroZo_Heartbeat", n, 1, rate, false);
            c.SetData(s, 0);

            VLog.Info("ZalneNex Ambience: low-health heartbeat uses a made-up low thump (the game has no heartbeat sound).");
            return c;
        }

        /// <summary>
        /// The low-pass on the listener, put there once (and given back when there isn't one.)
        /// </summary>
        private void Muffle(float k)
        {
            AudioListener l = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
            if (l == null)
            {
                RemoveMuffle();
                return;
            }

            // The filter is rebuilt when the active listener changes, such as on a camera switch,
            // so it always follows the listener the game is using now.
            if (m_muffle == null || m_muffleListener != l)
            {
                RemoveMuffle();

                if (l.GetComponent<AudioLowPassFilter>() != null)
                {
                    // The log line is written only once per busy stretch, not on every tick.
                    if (MuffleNote != "busy")
                    {
                        MuffleNote = "busy";
                        VLog.Info("ZalneNex Ambience: the listener already has a low-pass filter (another mod) - the heartbeat muffle leaves it alone.");
                    }
                    return;                                 // never doubles up and never touches theirs
                }

                m_muffle = l.gameObject.AddComponent<AudioLowPassFilter>();
                m_muffleListener = l;
                MuffleNote = "on " + l.gameObject.name;
            }

            // k of 0 gives 22000 Hz, which is effectively open, and k of 1 gives 2600 Hz.
            m_muffle.cutoffFrequency = Mathf.Lerp(22000f, MuffleCutoff, k);
        }

        private void RemoveMuffle()
        {
            if (m_muffle != null) Object.Destroy(m_muffle);
            m_muffle = null;
            m_muffleListener = null;
        }

        internal override void OnGUI()
        {
            // Drawing only on Repaint avoids drawing a second time during layout and input events.
            if (VignetteAlpha <= 0.001f || Event.current == null || Event.current.type != EventType.Repaint) return;

            if (m_tex == null) m_tex = MakeVignette();

            Color old = GUI.color;
            GUI.color = new Color(0.06f, 0f, 0f, VignetteAlpha);   // dull bloody dark, not neon red
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), m_tex, ScaleMode.StretchToFill, true);
            GUI.color = old;
        }

        /// <summary>
        /// The dark edges, drawn once: transparent in the middle, creeping in at the rim - stretched
        /// over the wide screen the circle becomes an ellipse.
        /// </summary>
        private static Texture2D MakeVignette()
        {
            const int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;

            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f;            // -1..1 across
                    float dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);        // 1.0 at the rim
                    // Fully clear out to 0.55 of the radius. Because the ramp reaches 1.25, even
                    // the corners (r ≈ 1.41) are fully dark, but the edge midpoints (r ≈ 1) are
                    // only partly dark.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.25f, r));
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }

            t.SetPixels32(px);
            // Passing true for makeNoLongerReadable drops the CPU copy after upload, so the pixels
            // can't be read back or changed afterwards.
            t.Apply(false, true);
            return t;
        }

        internal override void TearDown()
        {
            m_low = false;
            Strength = 0f;
            VignetteAlpha = 0f;
            RemoveMuffle();
            if (m_src != null) m_src.Stop();                // the source stays, only silent
        }
    }
}

/*
 * Runs a one-time in-game self-test of the four ambience effects whenever a trigger file sits in
 * the BepInEx config folder. Poll is called repeatedly with a host MonoBehaviour. Once the local
 * player has been ready for StartDelay seconds in a row, it starts Wrap on that host. Wrap steps
 * Run under a real-time limit and turns exceptions into FAIL lines. Run snapshots the settings and
 * game state it touches, forces conditions through the Cond and Exclusion test fields and the
 * EnvMan debug fields, then checks each effect's exposed state after real-time waits, with Restore
 * in its finally block. Results are tallied in s_pass/s_fail, and the trigger file is renamed at
 * the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace DorroZo
{
    // The sims: fake the player's own conditions through the Cond test hooks, drive the game's environment
    // to a rainy night, switch all four effects on, then watch the mod's own state. PASS/FAIL lines go to
    // the log. Trigger: create DorroZo.autotest.txt in the BepInEx\config folder with the player in the world.
    internal static class SelfTest
    {
        /// <summary>
        /// Seconds the player must stay ready before the test starts; Run also reuses it as the cap
        /// on waiting for the rain environment to turn wet.
        /// </summary>
        private const float StartDelay = 20f;
        /// <summary>
        /// Wall-clock cap for Wrap, checked only between steps of Run, so a run can overshoot by up
        /// to one wait (the longest single wait is 5 s).
        /// </summary>
        private const float Limit = 300f;
        /// <summary>
        /// Used as Exclusion.TestLocalId to stand for a player on no exclusion list, and written
        /// into ExcludePlayers for the live-edit check.
        /// </summary>
        private const long FakeAllowedId = 4242424242L;
        /// <summary>
        /// These two IDs are what the default ExcludePlayers value is checked to contain, and each
        /// one is then set as the local ID to confirm that everything tears down.
        /// </summary>
        private const long FirstExcludedId = 1723951585L;
        private const long SecondExcludedId = -357758456L;

        /// <summary>
        /// Set when Wrap is started and never cleared, so the test runs at most once per session
        /// even if the trigger file cannot be renamed.
        /// </summary>
        private static bool s_started;
        /// <summary>
        /// Throttles Poll to one file check every 2 s of unscaled time, so the disk is not hit
        /// every frame.
        /// </summary>
        private static float s_nextCheck;
        private static int s_pass, s_fail;
        /// <summary>
        /// Reflection handles to AudioMan's private fields, read fresh on every use so each check
        /// sees the current values rather than a copy.
        /// </summary>
        private static readonly FieldInfo s_ambVol = AccessTools.Field(typeof(AudioMan), "m_ambientVol");
        private static readonly FieldInfo s_ambSrc = AccessTools.Field(typeof(AudioMan), "m_ambientLoopSource");
        private static readonly FieldInfo s_windSrc = AccessTools.Field(typeof(AudioMan), "m_windLoopSource");
        /// <summary>
        /// Coroutines cannot return a value, so Settle leaves its summary here and Run logs it
        /// after driving Settle to the end.
        /// </summary>
        private static string s_settleNote = "";

        private static string ScriptPath
        {
            get { return Path.Combine(Paths.ConfigPath, "DorroZo.autotest.txt"); }
        }

        /// <summary>
        /// Two gates must both pass before the test starts: the trigger file must exist, and the
        /// player and game singletons must have been present continuously for StartDelay seconds.
        /// </summary>
        internal static void Poll(MonoBehaviour host)
        {
            if (s_started || Time.unscaledTime < s_nextCheck) return;
            s_nextCheck = Time.unscaledTime + 2f;
            try
            {
                if (!File.Exists(ScriptPath)) return;
                Player p = Player.m_localPlayer;
                // Any missing singleton or a teleport resets the countdown, so loading screens and
                // teleports restart the StartDelay wait from zero.
                if (p == null || p.IsTeleporting() || GameCamera.instance == null
                    || EnvMan.instance == null || AudioMan.instance == null)
                {
                    s_playerSince = -1f;
                    return;
                }
                // The first ready poll only starts the clock and logs it; a negative s_playerSince
                // means no countdown is running.
                if (s_playerSince < 0f)
                {
                    s_playerSince = Time.unscaledTime;
                    Log("player in the world - self-test starts in " + StartDelay.ToString("0", CultureInfo.InvariantCulture) + " s");
                }
                if (Time.unscaledTime - s_playerSince < StartDelay) return;
                // s_started is set before the coroutine is launched, so a second Poll in the same
                // window cannot start a second run.
                s_started = true;
                host.StartCoroutine(Wrap());
            }
            catch (Exception ex) { VLog.Once("Ambience: self-test poll", ex); }
        }

        private static void Log(string m) { VLog.Warn("[DorroZo] " + m); }

        /// <summary>
        /// Counts the result and logs one PASS or FAIL line; it returns ok so callers can skip
        /// dependent checks when a precondition fails.
        /// </summary>
        private static bool Check(string name, bool ok, string detail)
        {
            if (ok) s_pass++; else s_fail++;
            Log((ok ? "PASS " : "FAIL ") + name + ": " + detail);
            return ok;
        }

        /// <summary>
        /// Real-time waits, so pausing or a changed Time.timeScale does not stretch the test's
        /// timings.
        /// </summary>
        private static WaitForSecondsRealtime Rt(float s) { return new WaitForSecondsRealtime(s); }
        private static string N(float f) { return f.ToString("0.0000", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Drives Run by hand instead of yielding it, because C# does not allow a yield return
        /// inside a try that has a catch. Only MoveNext is wrapped, which turns an exception into a
        /// FAIL line and ends the run.
        /// </summary>
        private static IEnumerator Wrap()
        {
            float t0 = Time.realtimeSinceStartup;
            Log("selftest start (ZalneNex Ambience " + DorroZoPlugin.VERSION + ", limit "
                + Limit.ToString("0", CultureInfo.InvariantCulture) + " s)");
            IEnumerator inner = Run();
            while (true)
            {
                bool next;
                // If MoveNext throws, the iterator has already run Run's finally block while
                // unwinding, so Restore has happened by the time the catch logs.
                try { next = inner.MoveNext(); }
                catch (Exception ex) { Check("selftest", false, "exception: " + ex.GetType().Name + ": " + ex.Message); next = false; }
                if (!next) break;
                if (Time.realtimeSinceStartup - t0 > Limit)
                {
                    Check("selftest", false, "timed out after " + Limit.ToString("0", CultureInfo.InvariantCulture) + " s");
                    // Disposing a suspended iterator runs its pending finally blocks, so on a
                    // timeout Run's Restore still puts the saved settings back.
                    IDisposable dispose = inner as IDisposable;
                    if (dispose != null) { try { dispose.Dispose(); } catch (Exception) { } }
                    break;
                }
                // Forwards Run's own yielded value (a WaitForSecondsRealtime), so Unity honours
                // each wait while Wrap keeps control of every step.
                yield return inner.Current;
            }
            Log("selftest done, " + s_fail + " FAIL, " + s_pass + " PASS ("
                + (Time.realtimeSinceStartup - t0).ToString("0", CultureInfo.InvariantCulture) + " s)");
            try
            {
                // The first run renames the trigger to the .done extension. If that name is taken,
                // a local-time stamp suffix ("yyyyMMdd-HHmmss") is added instead, so earlier
                // results are not overwritten and the test does not start again next session.
                string done = Path.ChangeExtension(ScriptPath, ".done");
                if (File.Exists(done)) done = Path.ChangeExtension(ScriptPath, ".done-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                File.Move(ScriptPath, done);
                Log("renamed the trigger file to " + Path.GetFileName(done));
            }
            catch (Exception ex) { Log("could not rename the trigger file: " + ex.Message); }
        }

        /// <summary>
        /// Each access looks the effect up again through Effects.Get; the four properties are only
        /// shorthand.
        /// </summary>
        private static RainOnRoof Roof { get { return Effects.Get<RainOnRoof>(); } }
        private static IndoorQuiet Indoor { get { return Effects.Get<IndoorQuiet>(); } }
        private static DistantNightSounds Distant { get { return Effects.Get<DistantNightSounds>(); } }
        private static LowHealthHeartbeat Heart { get { return Effects.Get<LowHealthHeartbeat>(); } }

        /// <summary>
        /// Snapshot of everything Run changes that outlives the test: config switches, the
        /// exclusion list, EnvMan debug fields, the player's health and another assembly's master
        /// switch.
        /// </summary>
        private sealed class Saved
        {
            internal bool All;
            internal string Exclude;
            internal string Env;
            internal bool Tod;
            internal float Time;
            internal float Health;
            /// <summary>
            /// The other assembly's master switch, or null when none was found; Restore writes
            /// OldWas back only when this is set.
            /// </summary>
            internal ConfigEntry<bool> OldSwitch;
            internal bool OldWas;
            /// <summary>
            /// Enabled value per effect, keyed by the effect instance, so Restore can put back each
            /// switch individually.
            /// </summary>
            internal readonly Dictionary<Effect, bool> On = new Dictionary<Effect, bool>();
        }

        /// <summary>
        /// Must run before any override is applied, since it records current values; Run calls it
        /// just before its try block.
        /// </summary>
        private static Saved Save(Player p, EnvMan em)
        {
            var s = new Saved();
            s.All = Effects.CfgAll.Value;
            foreach (Effect e in Effects.All) s.On[e] = e.Enabled.Value;
            s.Exclude = Exclusion.CfgExclude.Value;
            s.Env = em.m_debugEnv;
            s.Tod = em.m_debugTimeOfDay;
            s.Time = em.m_debugTime;
            s.Health = p.GetHealth();
            // An installed standalone Beowulf Visuals would run the same effects a second time, and its own
            // switch is outside the baseline and outside Restore(). Switch it off for the test, hand it back.
            try
            {
                // The duplicate is recognised by its namespace containing a RainOnRoof type. Only
                // the first such assembly that also exposes a static CfgAll holding a
                // ConfigEntry<bool> is switched off, and the search stops there.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetType("BeowulfVisuals.RainOnRoof", false) == null) continue;
                    Type vis = a.GetType("BeowulfVisuals.Visuals", false);
                    FieldInfo cfg = vis != null ? vis.GetField("CfgAll", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public) : null;
                    ConfigEntry<bool> all = cfg != null ? cfg.GetValue(null) as ConfigEntry<bool> : null;
                    if (all != null)
                    {
                        s.OldSwitch = all;
                        s.OldWas = all.Value;
                        all.Value = false;
                        Log("an older Beowulf Visuals with the same effects is installed too - switched off for this test"
                            + " (restored after; was " + s.OldWas + ")");
                        break;
                    }
                }
            }
            catch (Exception ex) { Log("could not look for an older Beowulf Visuals: " + ex.Message); }
            return s;
        }

        /// <summary>
        /// Cond overrides are cleared first so the real shelter, biome and combat state apply
        /// again, then every saved value is written back in turn.
        /// </summary>
        private static void Restore(Saved s)
        {
            Cond.ClearTestOverrides();
            Effects.CfgAll.Value = s.All;
            foreach (KeyValuePair<Effect, bool> kv in s.On) kv.Key.Enabled.Value = kv.Value;
            Exclusion.CfgExclude.Value = s.Exclude;
            EnvMan em = EnvMan.instance;
            if (em != null) { em.m_debugEnv = s.Env; em.m_debugTimeOfDay = s.Tod; em.m_debugTime = s.Time; }
            Player p = Player.m_localPlayer;
            // Health is only restored for a living player and never below 1, so a saved 0.4
            // becomes 1; a dead player is left alone.
            if (p != null && !p.IsDead()) p.SetHealth(Mathf.Max(s.Health, 1f));
            if (s.OldSwitch != null) s.OldSwitch.Value = s.OldWas;
        }

        /// <summary>
        /// Turns on the master switch and every effect; Run calls this after Save so the snapshot
        /// holds the user's own values.
        /// </summary>
        private static void AllOn()
        {
            Effects.CfgAll.Value = true;
            foreach (Effect e in Effects.All) e.Enabled.Value = true;
        }

        // Every ducked game channel back to its baseline, nothing extra audible, nothing faded.
        private static bool Quiet0()
        {
            // Any effect with a nonzero blend counts as not quiet, so an effect that is still
            // fading out fails this check too.
            foreach (Effect e in Effects.All) if (e.Blend > 0f) return false;
            return !Heart.MuffleOn && Heart.VignetteAlpha == 0f && !Fx.GuiOn
                && !Ambience.AnyDuckOn && !Roof.Playing && !Heart.Playing && !Distant.Playing;
        }

        private static string EnvName()
        {
            EnvSetup cur = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return cur != null ? cur.m_name : "?";
        }

        /// <summary>
        /// Polls every 0.5 s and counts time in nominal half-steps, not measured time. With max 20
        /// it gives up after 40 polls without reporting it; callers check the condition themselves
        /// afterwards.
        /// </summary>
        private static IEnumerator WaitFor(Func<bool> cond, float max)
        {
            float t = 0f;
            while (!cond() && t < max) { t += 0.5f; yield return Rt(0.5f); }
        }

        // Wait until the wetness matches and the ambient loop has been at the game's target volume
        // (or silent) for 1.5 s straight.
        private static IEnumerator Settle(bool wet, float max)
        {
            // still grows by 0.5 s for each poll where both the wetness and the audio match, and
            // resets to 0 otherwise. For example ok, ok, miss, ok, ok, ok breaks after the sixth
            // poll.
            float t = 0f, still = 0f;
            while (t < max)
            {
                AudioSource amb = (AudioSource)s_ambSrc.GetValue(AudioMan.instance);
                float target = (float)s_ambVol.GetValue(AudioMan.instance);
                // A missing or stopped ambient source counts as settled; a playing one must equal
                // the game's target volume exactly.
                bool audioOk = amb == null || !amb.isPlaying || amb.volume == target;
                still = audioOk && EnvMan.IsWet() == wet ? still + 0.5f : 0f;
                if (still >= 1.5f) break;
                t += 0.5f;
                yield return Rt(0.5f);
            }
            // t is the nominal count of half-second steps, so the logged time is a lower bound on
            // the real time.
            s_settleNote = "settled after " + t.ToString("0.0", CultureInfo.InvariantCulture)
                + " s (" + EnvName() + ", wet " + EnvMan.IsWet() + ")";
        }

        // The active AudioListener's low-pass filter state, for the log.
        private static string ListenerFilterState()
        {
            AudioListener lis = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
            AudioLowPassFilter f = lis != null ? lis.GetComponent<AudioLowPassFilter>() : null;
            if (f == null) return "none";
            // The component's instance ID is part of the string, so a replaced filter with the
            // same settings still compares unequal to the baseline wasFilter.
            return "#" + f.GetInstanceID() + (f.enabled ? " on " : " off ")
                + f.cutoffFrequency.ToString("0.###", CultureInfo.InvariantCulture) + " Hz";
        }

        /// <summary>
        /// The checks run in sections, each forcing conditions, waiting in real time, then reading
        /// effect state. The finally block calls Restore on normal completion, on an exception and
        /// on Dispose.
        /// </summary>
        private static IEnumerator Run()
        {
            Player p = Player.m_localPlayer;
            EnvMan em = EnvMan.instance;
            // Effects.CfgAll is checked too, because the default-value checks below read it
            // directly.
            if (p == null || em == null || GameCamera.instance == null || AudioMan.instance == null
                || Effects.CfgAll == null)
            {
                Check("selftest", false, "no local player / EnvMan / camera / AudioMan / config");
                yield break;
            }

            // ---- baseline: the shipped defaults ----
            bool defOn = (bool)Effects.CfgAll.DefaultValue;
            // defOn stays true only if the master switch and every effect default to on.
            foreach (Effect e in Effects.All) if (!(bool)e.Enabled.DefaultValue) defOn = false;
            var defList = new HashSet<long>();
            // ExcludePlayers is comma-separated; tokens that do not parse as integers are dropped,
            // and duplicates collapse in the HashSet.
            foreach (string tok in ((string)Exclusion.CfgExclude.DefaultValue).Split(','))
            {
                long id;
                if (long.TryParse(tok.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) defList.Add(id);
            }
            // The check demands exactly two IDs, the two constants, and exactly four effects.
            Check("config defaults: master + all 4 effects on, ExcludePlayers = Kell and Moss",
                defOn && Effects.All.Count == 4 && defList.Count == 2
                && defList.Contains(FirstExcludedId) && defList.Contains(SecondExcludedId),
                "every switch true " + defOn + ", " + Effects.All.Count + " effects, ExcludePlayers '"
                + Exclusion.CfgExclude.DefaultValue + "'");
            // Informational only - this PC's player may already be on the list, and that is legitimate.
            string whoInfo;
            // Read before TestLocalId is set, so this reports the real local player; it always
            // passes and only logs.
            bool realAllowed = Exclusion.LocalAllowed(p, out whoInfo);
            Check("exclusion (informational): this PC's real player", true,
                (realAllowed ? "allowed" : "EXCLUDED") + " - " + whoInfo + "; list source: "
                + (Exclusion.TweaksActive ? Exclusion.TweaksHow : "config (" + Exclusion.TweaksHow + ")"));

            // Save switches off any duplicate effects assembly, so that state is restored by the
            // finally below as well.
            Saved saved = Save(p, em);
            try
            {
                Cond.ClearTestOverrides();
                // Neutral conditions: open sky, outdoors, not in a base, no combat, Meadows, and a
                // player on no list.
                Cond.TestShelter = 0; Cond.TestInterior = 0; Cond.TestInBase = 0; Cond.TestCombat = 0;
                Cond.TestBiome = Heightmap.Biome.Meadows; Exclusion.TestLocalId = FakeAllowedId;
                AllOn();
                p.SetHealth(p.GetMaxHealth());
                // The debug fields pin a fixed time of day; 0.5 is the midday the check below
                // names, and 0.95 later is deep night.
                em.m_debugEnv = "Clear"; em.m_debugTimeOfDay = true; em.m_debugTime = 0.5f;
                yield return Rt(5f);

                // The listener filter is recorded before any effect acts; every later filter
                // comparison is against this string.
                string wasFilter = ListenerFilterState();
                Check("baseline: midday, Clear, nothing forced, a player on no list - running, every effect off",
                    Effects.Running && Quiet0(), "listener filter " + wasFilter + "; " + Effects.State());

                // ============================ 1. RainOnRoof ============================
                em.m_debugEnv = "Rain";
                {
                    // Nested waits are driven by hand and their values forwarded, so each step
                    // still passes through Wrap's time-limit check.
                    IEnumerator wet = WaitFor(delegate { return EnvMan.IsWet(); }, StartDelay);
                    while (wet.MoveNext()) yield return wet.Current;
                }
                yield return Rt(3f);
                {
                    AudioSource amb = (AudioSource)s_ambSrc.GetValue(AudioMan.instance);
                    // All roof checks sit inside this if, so a world where Rain never turns wet
                    // logs one FAIL and skips them.
                    if (Check("roof: the Rain environment is wet", EnvMan.IsWet(),
                        "environment " + EnvName() + ", ambient loop " + (amb != null && amb.clip != null ? amb.clip.name : "none")))
                    {
                        // Control first (open sky, nothing else on): no roof loop, no duck.
                        Check("roof: control - raining, open sky: no roof loop, no duck",
                            !Roof.Playing && !Ambience.AmbientDuck.On, Effects.State());

                        // Under a roof: the game's own rain becomes the muffled roof loop and the open-air
                        // rain under it backs off.
                        Indoor.Enabled.Value = false;
                        // IndoorQuiet was switched off just above so only the roof duck acts, and
                        // the expected ratio is the roof's 0.30.
                        Cond.TestShelter = 1;
                        yield return Rt(2.5f);
                        float ratio = Ambience.AmbientDuck.LastRatio;
                        // The actual ratio of the source's volume to the game's wanted volume,
                        // e.g. 0.15 / 0.50 = 0.30. It is -1 when there is no source or the game
                        // wants silence, which fails the check.
                        float measured = amb != null && Ambience.AmbientDuck.Game > 0f
                            ? amb.volume / Ambience.AmbientDuck.Game : -1f;
                        Check("roof: muffled rain loop playing, open-air rain ducked to x0.3",
                            Roof.Playing && Roof.Volume > 0.05f
                            && Mathf.Abs(ratio - 0.30f) < 0.02f && Mathf.Abs(measured - 0.30f) < 0.02f,
                            "loop " + Roof.Note + " at volume " + N(Roof.Volume)
                            + "; ambient loop " + N(amb != null ? amb.volume : -1f)
                            + " of the game's " + N(Ambience.AmbientDuck.Game) + " (x" + N(measured) + ")");

                        // Switching RainOnRoof off while it is audible must stop the loop in the same frame.
                        Roof.Enabled.Value = false;
                        // No yield between switching off and checking, so a loop that only fades
                        // out would fail here.
                        Check("roof: RainOnRoof = false while playing - the loop stops at once (same frame)",
                            !Roof.Playing && Roof.Blend == 0f,
                            "playing " + Roof.Playing + ", blend " + N(Roof.Blend));
                        Roof.Enabled.Value = true;
                        yield return Rt(2.5f);

                        // Out from under the roof again: the game's own loop back exactly.
                        Cond.TestShelter = 0;
                        yield return Rt(3f);
                        // The game's current target is read after a 3 s wait and compared with
                        // exact float equality.
                        float amVol0 = (float)s_ambVol.GetValue(AudioMan.instance);
                        Check("roof: off again, the game's own rain volume back exactly",
                            !Roof.Playing && !Ambience.AmbientDuck.On
                            && amb != null && amb.volume == amVol0,
                            "ambient loop " + N(amb != null ? amb.volume : -1f) + " vs the game's target m_ambientVol " + N(amVol0));
                    }
                }

                // ============================ 2. IndoorQuiet ============================
                Indoor.Enabled.Value = true;
                {
                    // Clear weather and Settle until dry, so leftover rain ducking cannot leak
                    // into the indoor checks.
                    em.m_debugEnv = "Clear";
                    IEnumerator settle = Settle(false, 30f);
                    while (settle.MoveNext()) yield return settle.Current;
                    Log("indoor: weather " + s_settleNote);
                    // RainOnRoof is off during this section so only IndoorQuiet's duck acts on the
                    // ambient loop.
                    Roof.Enabled.Value = false;
                    AudioSource wind = (AudioSource)s_windSrc.GetValue(AudioMan.instance);
                    Check("indoor: control - outdoors: wind and ambience untouched",
                        !Ambience.WindDuck.On && !Ambience.AmbientDuck.On, Effects.State());
                    Cond.TestShelter = 1;
                    yield return Rt(2.5f);
                    float measured = wind != null && Ambience.WindDuck.Game > 0f ? wind.volume / Ambience.WindDuck.Game : -1f;
                    // Ducked 60 % means a ratio of 0.40. The measured wind volume is only checked
                    // when a wind source exists and the game wants it audible.
                    Check("indoor: wind and ambience ducked 60 %",
                        Mathf.Abs(Ambience.WindDuck.LastRatio - 0.40f) < 0.02f
                        && Mathf.Abs(Ambience.AmbientDuck.LastRatio - 0.40f) < 0.02f
                        && (wind == null || Ambience.WindDuck.Game <= 0f || Mathf.Abs(measured - 0.40f) < 0.02f),
                        "wind x" + N(Ambience.WindDuck.LastRatio) + " (measured " + N(measured) + "), ambience x" + N(Ambience.AmbientDuck.LastRatio)
                        + ", ocean x" + N(Ambience.OceanDuck.LastRatio));
                    Cond.TestShelter = 0;
                    yield return Rt(3f);
                    AudioSource amb = (AudioSource)s_ambSrc.GetValue(AudioMan.instance);
                    float amVol = (float)s_ambVol.GetValue(AudioMan.instance);
                    // After leaving shelter, every duck must be off with its ratio exactly 1, and
                    // a playing ambient loop back at the game's target.
                    Check("indoor: off again, every duck handed back",
                        !Ambience.AnyDuckOn && Ambience.WindDuck.LastRatio == 1f && Ambience.AmbientDuck.LastRatio == 1f
                        && (amb == null || !amb.isPlaying || amb.volume == amVol),
                        "ambient loop '" + (amb != null && amb.clip != null ? amb.clip.name : "none")
                        + "' " + N(amb != null ? amb.volume : -1f) + " vs target " + N(amVol)
                        + ", ducks on: ambient " + Ambience.AmbientDuck.On + " wind " + Ambience.WindDuck.On + " ocean " + Ambience.OceanDuck.On);
                }

                // ============================ 3. DistantNightSounds ============================
                Roof.Enabled.Value = true;
                // Night and BlackForest are forced, so the only thing stopping a distant sound
                // below is the forced combat.
                em.m_debugTime = 0.95f;      // deep night
                Cond.TestBiome = Heightmap.Biome.BlackForest;
                yield return Rt(2f);
                // Play counter baseline; the checks compare Plays against it rather than against
                // absolute counts.
                int fired0 = Distant.Plays;
                Cond.TestCombat = 1;
                // Forces a play attempt at once; with TestCombat set, no play is expected and Note
                // should start with "held".
                Distant.ForceNowForTest();
                yield return Rt(1f);
                Check("distant: held during combat (fail-first)",
                    Distant.Plays == fired0 && Distant.Note.StartsWith("held", StringComparison.Ordinal), Distant.Note);

                // ask for every biome's sounds so they start loading, give them time, then every biome
                // must resolve one playable clip
                IEnumerator scan = WaitFor(delegate { return !Fx.Scanning; }, 10f);
                // The scan enumerator only evaluates Fx.Scanning on its first MoveNext, which
                // comes after the loop below has asked for every clip.
                var missing = new List<string>();
                Heightmap.Biome[] biomes = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
                    Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };
                // This first pass calls ClipOf only to start loading and ignores the result; the
                // second pass after the wait decides.
                foreach (Heightmap.Biome b in biomes)
                    foreach (string name in Distant.SoundsFor(b)) Fx.ClipOf(name);
                while (scan.MoveNext()) yield return scan.Current;
                foreach (Heightmap.Biome b in biomes)
                {
                    bool any = false;
                    // A biome passes if at least one of its listed sounds resolves to a clip.
                    foreach (string name in Distant.SoundsFor(b)) if (Fx.ClipOf(name) != null) any = true;
                    if (!any) missing.Add(b.ToString());
                }
                Check("distant: every biome has a playable far-off sound", missing.Count == 0,
                    missing.Count == 0 ? "all six" : "none for " + string.Join(", ", missing.ToArray()));

                Cond.TestCombat = 0;
                Distant.ForceNowForTest();
                yield return Rt(0.3f);
                bool has = Distant.HasSource;
                // Distance from the camera now. Its band, 50 to 120.5 m, is wider than the 60 to
                // 120 m checked on LastDistance, which Distant records itself.
                float dist = has ? Vector3.Distance(Distant.Position, GameCamera.instance.transform.position) : -1f;
                // Exactly one new play is expected since fired0, because the combat attempt above
                // must not have counted.
                Check("distant: one far-off sound, 60-120 m away, quiet",
                    Distant.Plays == fired0 + 1 && has && Distant.Playing && Distant.Volume > 0f
                    && Distant.Volume <= 0.40f && Distant.LastDistance >= 60f && Distant.LastDistance <= 120f
                    && dist >= 50f && dist <= 120.5f,
                    Distant.Note + ", volume " + N(Distant.Volume) + ", "
                    + (has ? "now " + N(dist) + " m from the camera" : "no source made yet (nothing played)"));
                // nothing by day
                em.m_debugTime = 0.5f;
                // Back to midday; a forced attempt is then expected to leave Plays unchanged.
                yield return Rt(1.5f);
                int fired1 = Distant.Plays;
                Distant.ForceNowForTest();
                yield return Rt(1f);
                Check("distant: nothing by day", Distant.Plays == fired1, Distant.Note);

                // ============================ 4. LowHealthHeartbeat ============================
                float maxH = p.GetMaxHealth();
                // Beat counter baseline, so the check counts only beats from this section.
                int beats0 = Heart.Beats;
                Check("heartbeat: control - full health: off", !Heart.Want && !Heart.MuffleOn, "health " + N(p.GetHealthPercentage()));
                // 15 % of max health, e.g. 15 of 100, is inside the heartbeat's range.
                p.SetHealth(maxH * 0.15f);
                yield return Rt(2.5f);
                bool cutLike;
                // With no listener filter at baseline, the heartbeat's own low-pass is expected
                // on, with a cutoff below 20000 Hz. With another filter present, the heartbeat is
                // expected to leave it alone, so its string must not change.
                if (wasFilter == "none")
                    cutLike = Heart.MuffleOn && Heart.MuffleCutoffNow < 20000f;
                else
                    cutLike = !Heart.MuffleOn && ListenerFilterState() == wasFilter;
                Check("heartbeat: on at 15 % - beat, dark edges, muffled world (another mod's listener filter left alone)",
                    Heart.Beats > beats0 && Heart.VignetteAlpha > 0.1f && Fx.GuiOn && cutLike,
                    (Heart.Beats - beats0) + " beats, vignette " + N(Heart.VignetteAlpha)
                    + ", our low-pass " + N(Heart.MuffleCutoffNow) + " Hz (" + Heart.MuffleNote
                    + "), listener filter before " + wasFilter + ", now " + ListenerFilterState());

                // 28 % sits between the on and off levels, so the check expects Want to stay set.
                p.SetHealth(maxH * 0.28f);
                yield return Rt(1f);
                Check("heartbeat: still on at 28 % (off only above 30 %)", Heart.Want,
                    "health " + N(p.GetHealthPercentage()));

                // Switching LowHealthHeartbeat off must stop the effect THIS frame, exactly like the
                // master switch. Nothing faded.
                Heart.Enabled.Value = false;
                // Checked in the same frame as the switch change, so any fade would fail this.
                Check("heartbeat: LowHealthHeartbeat = false while beating - muffle and dark edges gone at once (same frame)",
                    !Heart.MuffleOn && Heart.VignetteAlpha == 0f && Heart.Blend == 0f && !Heart.Playing,
                    "muffle " + Heart.MuffleOn + ", vignette " + N(Heart.VignetteAlpha)
                    + ", beat playing " + Heart.Playing);
                // The filter comparison waits 0.3 s, unlike the same-frame check above.
                yield return Rt(0.3f);
                Check("heartbeat: switched off - the listener's filter is as it was before", ListenerFilterState() == wasFilter,
                    "listener filter " + ListenerFilterState() + " (before " + wasFilter + ")");
                Heart.Enabled.Value = true;
                // Re-enabled at 15 % health, then full health is given back so the check below
                // sees the heartbeat turn off.
                yield return Rt(2.5f);
                p.SetHealth(maxH);
                yield return Rt(3f);          // let the dark edges finish fading out
                Check("heartbeat: off above 30 %, everything handed back",
                    !Heart.Want && Heart.Blend == 0f && Heart.VignetteAlpha == 0f && !Fx.GuiOn && !Heart.MuffleOn
                    && ListenerFilterState() == wasFilter,
                    "listener filter " + ListenerFilterState() + " (before " + wasFilter + "); " + Effects.State());

                // ============================ 5. exclusion, 6. live flip ============================
                p.SetHealth(maxH * 0.15f);
                // Low health plus shelter gives the heartbeat and the indoor duck, a control where
                // the player is allowed and both are active.
                Cond.TestShelter = 1;
                yield return Rt(2.5f);
                Check("exclusion: control - a player on no list: heartbeat and indoor quiet on",
                    Effects.Allowed && Heart.Want && Heart.VignetteAlpha > 0.1f && Ambience.WindDuck.On,
                    Effects.State());

                // Ignore the Tweaks list so the config list decides.
                Exclusion.TestIgnoreTweaks = true;
                Exclusion.CfgExclude.Value = (string)Exclusion.CfgExclude.DefaultValue;
                long[] banned = { FirstExcludedId, SecondExcludedId };
                // For each default-excluded ID, TearDowns must rise and everything must be quiet
                // within 0.5 s, then switching back to FakeAllowedId must bring the effects on
                // again.
                for (int bi = 0; bi < banned.Length; bi++)
                {
                    long bid = banned[bi];
                    int td0 = Effects.TearDowns;
                    Exclusion.TestLocalId = bid;
                    yield return Rt(0.5f);
                    Check("exclusion: config default list - player " + bid + " gets everything off within 0.5 s (no fade)",
                        !Effects.Allowed && Quiet0() && Effects.TearDowns > td0 && ListenerFilterState() == wasFilter,
                        Effects.AllowedWhy + "; " + Effects.State());
                    Exclusion.TestLocalId = FakeAllowedId;
                    yield return Rt(2.5f);
                    Check("exclusion: back to a player on no list - on again",
                        Effects.Allowed && Heart.Want && Heart.VignetteAlpha > 0.1f, Effects.State());
                }

                // Same result when ExcludePlayers is edited live.
                Exclusion.CfgExclude.Value = FakeAllowedId.ToString(CultureInfo.InvariantCulture) + ", 77";
                yield return Rt(0.5f);
                Check("exclusion: ExcludePlayers edited live to this ID - off within 0.5 s",
                    !Effects.Allowed && Quiet0(), Effects.AllowedWhy);
                // The saved list goes back, so the following Tweaks-based checks start from the
                // user's value.
                Exclusion.CfgExclude.Value = saved.Exclude;
                yield return Rt(2.5f);

                // Through the real ZalneNexTweaks list.
                Exclusion.TestIgnoreTweaks = false;
                if (Exclusion.TweaksActive)
                {
                    HashSet<long> ids = Exclusion.TweaksIds();
                    long sample = 0;
                    if (ids != null)
                    {
                        // FirstExcludedId is preferred when it is present; otherwise the first ID
                        // the set enumerates is used.
                        if (ids.Contains(FirstExcludedId)) sample = FirstExcludedId; else foreach (long x in ids) { sample = x; break; }
                    }
                    // A sample of 0 means the set was null or empty, which is logged as an
                    // informational pass instead.
                    if (sample != 0)
                    {
                        Exclusion.TestLocalId = sample;
                        yield return Rt(0.5f);
                        Check("exclusion: ZalneNexTweaks' live list - player " + sample + " off within 0.5 s",
                            !Effects.Allowed && Quiet0(), Effects.AllowedWhy + " (" + Exclusion.TweaksHow + ", " + ids.Count + " IDs)");
                        Exclusion.TestLocalId = FakeAllowedId;
                        yield return Rt(2.5f);
                    }
                    else Check("exclusion: ZalneNexTweaks loaded, its lists are empty (informational)", true, Exclusion.TweaksHow);
                    Check("exclusion: ZalneNexTweaks loaded - a player on none of its lists is allowed",
                        Effects.Allowed, Effects.AllowedWhy);
                }
                else
                {
                    Check("exclusion: ZalneNexTweaks not loaded - the config list decides (informational)", true, Exclusion.TweaksHow);
                }
                // ID 0 is treated as an unknown player, and the check expects everything off.
                Exclusion.TestLocalId = 0;      // unknown player: off
                yield return Rt(0.5f);
                Check("exclusion: unknown player ID (0) - everything off", !Effects.Allowed && Quiet0(), Effects.AllowedWhy);
                Exclusion.TestLocalId = FakeAllowedId;
                yield return Rt(2.5f);

                // ============================ teardown: master switch flip ============================
                Cond.TestShelter = 0;
                // Night, Swamp, outdoors and low health, so both a distant sound and the heartbeat
                // can be active before the master switch flips.
                em.m_debugTime = 0.95f;
                Cond.TestBiome = Heightmap.Biome.Swamp;
                p.SetHealth(maxH * 0.15f);
                yield return Rt(2.5f);
                {
                    // Each poll lowers health back to 15 % if it has climbed above 20 %, so any
                    // healing during the wait cannot end the heartbeat.
                    IEnumerator w = WaitFor(delegate
                    {
                        if (p.GetHealthPercentage() > 0.2f) p.SetHealth(maxH * 0.15f);
                        return Heart.Want && Heart.VignetteAlpha > 0.1f;
                    }, 10f);
                    while (w.MoveNext()) yield return w.Current;
                }
                // Re-lowered once more right before the checks, for the same reason as in the wait
                // above.
                if (p.GetHealthPercentage() > 0.2f) p.SetHealth(maxH * 0.15f);
                Distant.ForceNowForTest();
                yield return Rt(0.3f);
                Check("teardown: before the flip - a distant sound playing and the heartbeat on",
                    Distant.Playing && Heart.Want,
                    Distant.Note + "; health " + N(p.GetHealthPercentage()) + "; " + Effects.State());
                int td0b = Effects.TearDowns;
                // The check follows with no yield, so the teardown has to happen in the same frame
                // as the master switch change.
                Effects.CfgAll.Value = false;     // the master off
                Check("teardown: General.Enabled = false - torn down in the same frame (no 5 Hz wait)",
                    Effects.TearDowns > td0b && !Distant.Playing && !Heart.MuffleOn && Heart.VignetteAlpha == 0f,
                    "teardowns " + (Effects.TearDowns - td0b) + ", distant playing " + Distant.Playing
                    + ", muffle " + Heart.MuffleOn);
                yield return Rt(0.5f);
                Check("teardown: General.Enabled = false - everything gone within 0.5 s (no fade, no sound, all handed back)",
                    Quiet0() && ListenerFilterState() == wasFilter, Effects.State());
                // Play baseline while switched off; a forced attempt over 3 s must leave it
                // unchanged.
                int fired2 = Distant.Plays;
                Distant.ForceNowForTest();
                yield return Rt(3f);
                Check("teardown: stays off while switched off - no new distant sounds",
                    Quiet0() && Distant.Plays == fired2, (Distant.Plays - fired2) + " distant");

                // Neutral conditions are set back with the switch on, and the final check expects
                // all effects quiet after 5 s. Restore in finally then writes back the saved
                // values.
                Effects.CfgAll.Value = true;
                p.SetHealth(maxH);
                Cond.ClearTestOverrides();
                Cond.TestShelter = 0; Cond.TestInterior = 0; Cond.TestInBase = 0; Cond.TestCombat = 0;
                Cond.TestBiome = Heightmap.Biome.Meadows; Exclusion.TestLocalId = FakeAllowedId;
                em.m_debugEnv = "Clear"; em.m_debugTime = 0.5f;
                yield return Rt(5f);
                Check("end: every effect off", Quiet0(), Effects.State());
            }
            finally { Restore(saved); }
        }

        /// <summary>
        /// -1 means no readiness countdown is running; Poll sets it on the first ready poll and
        /// clears it whenever readiness is lost.
        /// </summary>
        private static float s_playerSince = -1f;
    }
}

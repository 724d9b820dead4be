/*
 * Drives the effects once per camera update. Effects.CameraTick re-decides every 0.2 s which
 * effects are wanted, then each frame moves every effect's Blend toward that wish, ticks it, and
 * records whether anything of ours is still audible. Each evaluation first asks Exclusion whether
 * this player may hear effects; only when the global and per-effect switches also allow it does it
 * refresh Cond and call each effect's Evaluate. Turning a switch off tears down at once, and a
 * change made on another thread is queued for the main thread. Every call into an effect is
 * wrapped in a try/catch, so a failing effect is logged once and the others keep running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DorroZo
{
    internal static class VLog
    {
        /// <summary>
        /// Keys already reported. The lock lets Once be called from any thread, and each key warns
        /// at most once per session.
        /// </summary>
        static readonly HashSet<string> s_once = new HashSet<string>();

        internal static void Info(string m)
        {
            // Falls back to Unity's log while the plugin logger isn't set.
            if (DorroZoPlugin.Log != null) DorroZoPlugin.Log.LogInfo(m);
            else Debug.Log("[DorroZo] " + m);
        }
        internal static void Warn(string m)
        {
            if (DorroZoPlugin.Log != null) DorroZoPlugin.Log.LogWarning(m);
            else Debug.LogWarning("[DorroZo] " + m);
        }
        internal static void Once(string where, Exception e)
        {
            lock (s_once) { if (!s_once.Add(where)) return; }
            Warn(where + " failed (logged once): " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Base class for one sound effect. Evaluate decides Want on the evaluation cadence, Tick runs
    /// every frame after Blend has moved toward Want, and TearDown silences the effect.
    /// </summary>
    internal abstract class Effect
    {
        internal readonly string Key;
        internal readonly string Description;
        internal ConfigEntry<bool> Enabled;
        /// <summary>
        /// Fade level from 0 to 1. CameraTick moves it by 1/FadeSeconds per second, and teardown
        /// forces it to 0.
        /// </summary>
        internal float Blend;
        internal bool Want;

        internal abstract bool Evaluate(Player p);
        internal abstract void Tick(GameCamera gc, Player p, float now, float dt);
        internal abstract void TearDown();

        internal virtual void Bind(ConfigFile cfg)
        {
            // Each effect gets its own switch under the Effects section, keyed by Key and on by
            // default, so every Key must be different.
            Enabled = cfg.Bind("Effects", Key, true, Description);
        }
        /// <summary>
        /// Needs the global Running state (player allowed and general switch on) as well as the
        /// effect's own switch. It is false before Bind.
        /// </summary>
        internal bool On { get { return Effects.Running && Enabled != null && Enabled.Value; } }
        /// <summary>
        /// Lets an effect report that it still owns something after Blend reaches 0, so cleanup
        /// keeps counting it as active.
        /// </summary>
        internal virtual bool Busy { get { return false; } }
        internal virtual bool WantsGui { get { return false; } }
        internal virtual void OnGUI() { }

        protected Effect(string key, string description)
        {
            Key = key;
            Description = description;
        }
    }

    internal static class Effects
    {
        internal const float FadeSeconds = 1.5f;
        internal const float EvalInterval = 0.2f;

        /// <summary>
        /// Effects must be added before Bind, because only the effects listed then get their
        /// switches and change handlers.
        /// </summary>
        internal static readonly List<Effect> All = new List<Effect>();
        internal static ConfigEntry<bool> CfgAll;
        /// <summary>
        /// Set by each evaluation from Exclusion.LocalAllowed and cleared by StopAll.
        /// </summary>
        internal static bool Allowed;
        internal static string AllowedWhy = "no player yet";
        /// <summary>
        /// Counts both whole and single teardowns, for diagnostics.
        /// </summary>
        internal static int TearDowns;

        static Player s_evalFor;
        static float s_nextEval;
        static bool s_anyActive;
        static bool s_dedicatedKnown;
        static bool s_dedicated;

        internal static bool Running { get { return Allowed && CfgAll != null && CfgAll.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            // The thread that calls Bind is taken as the main thread. Until Bind runs this is -1,
            // so every change gets queued.
            s_mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            CfgAll = cfg.Bind("General", "Enabled", true,
                "ZalneNex Ambience on this PC. false = every sound effect off at once.");
            foreach (Effect e in All) e.Bind(cfg);
            Exclusion.Bind(cfg);

            CfgAll.SettingChanged += delegate { SwitchChanged(null); };
            foreach (Effect e in All)
            {
                // Copies the loop variable so each handler captures its own effect.
                Effect t = e;
                if (t.Enabled != null) t.Enabled.SettingChanged += delegate { SwitchChanged(t); };
            }
        }

        // A config switch turned off is torn down right away instead of waiting for the next 0.2s evaluation.
        // A change arriving on another thread is queued and handled on the main thread.
        static int s_mainThread = -1;
        static readonly List<Effect> s_pending = new List<Effect>();
        static bool s_pendingAll;
        static void SwitchChanged(Effect t)
        {
            // Only a switch turning off acts here. Turning one on waits for the next evaluation to
            // set Want.
            bool off = t == null ? (CfgAll != null && !CfgAll.Value) : (t.Enabled != null && !t.Enabled.Value);
            if (!off) return;
            // A repeated change for an effect already waiting is dropped, and any number of global
            // switch-offs collapse into one flag.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != s_mainThread) { lock (s_pending) { if (t == null) s_pendingAll = true; else if (!s_pending.Contains(t)) s_pending.Add(t); } return; }
            try
            {
                if (t == null)
                {
                    // Clearing Want keeps the next tick from fading the effects back in after
                    // teardown has zeroed Blend.
                    foreach (Effect e in All) e.Want = false;
                    if (AnythingOurs()) TearDown();
                }
                else TearDownOne(t);
            }
            catch (Exception e) { VLog.Once("Ambience: switch-off teardown", e); }
        }

        internal static void TearDownOne(Effect t)
        {
            t.Want = false; t.Blend = 0f;
            try { t.TearDown(); } catch (Exception e) { VLog.Once("Ambience: teardown " + t.Key, e); }
            TearDowns++;
        }

        // Runs every frame on the main thread; cheap when nothing is queued.
        static void RunPending()
        {
            bool all; Effect[] list;
            lock (s_pending)
            {
                if (!s_pendingAll && s_pending.Count == 0) return;
                // Takes and clears the queue under the lock, then handles it outside.
                // SwitchChanged reads the current value again, so a switch that was turned back on
                // meanwhile is skipped.
                all = s_pendingAll; s_pendingAll = false;
                list = s_pending.ToArray(); s_pending.Clear();
            }
            if (all) SwitchChanged(null);
            foreach (Effect e in list) SwitchChanged(e);
        }

        internal static T Get<T>() where T : Effect
        {
            foreach (Effect e in All) { T t = e as T; if (t != null) return t; }
            return null;
        }

        internal static bool IsDedicated()
        {
            // Cached once ZNet exists. Before that it reports false without caching.
            if (!s_dedicatedKnown && ZNet.instance != null) { s_dedicatedKnown = true; s_dedicated = ZNet.instance.IsDedicated(); }
            return s_dedicated;
        }

        // Runs at the end of every GameCamera.UpdateCamera (third-person and first-person).
        internal static void CameraTick(GameCamera gc)
        {
            if (IsDedicated()) return;

            RunPending();
            Player p = Player.m_localPlayer;
            if (p == null || gc == null)
            {
                // No camera this frame (menu, load) - silence leftovers if we owned them, but don't re-read
                // the config just because the player is away. The next real frame fixes `Allowed` anyway.
                if (s_anyActive) StopAll();
                return;
            }

            float now = Time.time;
            // Unscaled time keeps fades moving when the game's time scale changes, and the 0.1 s
            // cap stops a hitch from jumping a fade. Example: a dt of 0.05 moves Blend by 0.05/1.5
            // ≈ 0.033, so a full fade takes 1.5 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            // Also re-evaluates at once for a new player object, or when Time.time is more than
            // 0.8 s earlier than the last evaluation (s_nextEval is that time plus 0.2).
            if (p != s_evalFor || now >= s_nextEval || now < s_nextEval - 1f)
            {
                try { Evaluate(p, now); }
                catch (Exception e) { VLog.Once("Ambience: Evaluate", e); }
            }

            bool anyBusy = false;
            bool wantGui = false;
            // Reset the shared duck factors once per frame, before any effect ticks.
            Ambience.BeginFrame();
            for (int i = 0; i < All.Count; i++)
            {
                Effect e = All[i];
                // Blend moves before Tick, so Tick sees this frame's fade.
                e.Blend = Mathf.MoveTowards(e.Blend, e.Want ? 1f : 0f, dt / FadeSeconds);
                try { e.Tick(gc, p, now, dt); }
                catch (Exception ex) { VLog.Once("Ambience: " + e.Key, ex); }
                // An effect with Blend above 0, or one that is Busy, keeps s_anyActive true, so a
                // frame without camera or player later still calls StopAll.
                if (e.Blend > 0f || e.Busy) anyBusy = true;
                if (e.WantsGui) wantGui = true;
            }
            try { Fx.UpdateLive(); }
            catch (Exception e) { VLog.Once("Ambience: clip lookup", e); }
            Fx.SetGui(wantGui);

            // Ducks that are still on also count, since they hold the game's volumes lowered.
            s_anyActive = anyBusy || Ambience.AnyDuckOn;
        }

        // Read the switch and the structure state, then ask each effect whether it's wanted.
        static void Evaluate(Player p, float now)
        {
            s_evalFor = p;
            s_nextEval = now + EvalInterval;

            string why;
            Allowed = Exclusion.LocalAllowed(p, out why);
            // Logs only when the reason text changes, not on every 0.2 s evaluation.
            if (why != AllowedWhy)
            {
                AllowedWhy = why;
                VLog.Info("ZalneNex Ambience: " + (Allowed ? "on for this player" : "OFF for this player") + " (" + why + ").");
            }

            if (!Running)
            {
                foreach (Effect e in All) e.Want = false;
                // Teardown is skipped when nothing is ours, so a blocked player doesn't pay for it
                // on every evaluation.
                if (AnythingOurs()) TearDown();
                return;
            }

            // Refreshed only while running, and before any effect's Evaluate reads it.
            Cond.Evaluate(p);
            foreach (Effect e in All)
            {
                // e.On short-circuits, so a switched-off effect's Evaluate isn't called. If
                // Evaluate throws, that effect is left unwanted.
                try { e.Want = e.On && e.Evaluate(p); }
                catch (Exception ex) { e.Want = false; VLog.Once("Ambience: " + e.Key + " evaluate", ex); }
            }
        }

        internal static bool AnythingOurs()
        {
            foreach (Effect e in All) if (e.Blend > 0f || e.Busy) return true;
            // Also true when the last frame saw activity, when a duck holds a volume, or while the
            // GUI is shown.
            return s_anyActive || Ambience.AnyDuckOn || Fx.GuiOn;
        }

        // Local cleanup only: silences every effect, releases every duck and hides the GUI.
        internal static void TearDown()
        {
            foreach (Effect e in All)
            {
                e.Blend = 0f; e.Want = false;
                try { e.TearDown(); } catch (Exception ex) { VLog.Once("Ambience: teardown " + e.Key, ex); }
            }
            try { Ambience.ReleaseAll(); Fx.SetGui(false); }
            catch (Exception e) { VLog.Once("Ambience: teardown", e); }
            s_anyActive = false;
            TearDowns++;
        }

        internal static void StopAll()
        {
            TearDown();
            // Clearing s_evalFor forces an evaluation on the next frame that has a player, and
            // that evaluation sets Allowed again.
            s_evalFor = null;
            Allowed = false;
        }

        /// <summary>
        /// Builds a one-line status: each effect's key, "want" if it is wanted, and its blend to
        /// two decimals. Then come the running state with its reason and the ratio each duck
        /// applied last.
        /// </summary>
        internal static string State()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Effect e in All) sb.Append(e.Key).Append(' ').Append(e.Want ? "want " : "").Append(e.Blend.ToString("0.00", CultureInfo.InvariantCulture)).Append("; ");
            sb.Append("running ").Append(Running).Append(" (").Append(AllowedWhy).Append("), ducks amb x")
              .Append(Ambience.AmbientDuck.LastRatio.ToString("0.00", CultureInfo.InvariantCulture))
              .Append(" wind x").Append(Ambience.WindDuck.LastRatio.ToString("0.00", CultureInfo.InvariantCulture))
              .Append(" ocean x").Append(Ambience.OceanDuck.LastRatio.ToString("0.00", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}

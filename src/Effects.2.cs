/*
 * Hooks the game's audio manager and camera so the registered effects can shape the sound. The
 * effects' Tick methods multiply their ducking into the shared Ambience.AmbientFactor, WindFactor
 * and OceanFactor. Postfixes on the ambient, wind and ocean loop updates pass those factors to
 * each loop's duck object, with a Pre call run before the game's own volume update. The camera's
 * LateUpdate drives Effects.CameraTick, and destroying the camera or the local player stops every
 * effect. The plugin registers the effects, binds their config and attaches each patch class on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DorroZo
{
    /// <summary>
    /// Around AudioMan.UpdateAmbientLoop(): remembers the ambient loop source and scales its volume by this
    /// frame's ambient factor.
    /// </summary>
    [HarmonyPatch(typeof(AudioMan), "UpdateAmbientLoop")]
    internal static class AudioMan_UpdateAmbientLoop_Ambience
    {
        /// <summary>
        /// The Harmony triple-underscore parameter hands in the game's private ambient loop source
        /// field. Every hook catches its own exceptions so an error here never escapes into the
        /// game's audio update.
        /// </summary>
        private static void Prefix(AudioSource ___m_ambientLoopSource)
        {
            try { Ambience.AmbientDuck.Pre(___m_ambientLoopSource); }
            catch (Exception ex) { VLog.Once("Ambience: ambient prefix", ex); }
        }

        private static void Postfix(AudioSource ___m_ambientLoopSource)
        {
            try
            {
                // Kept so RainOnRoof can fall back to this source's clip when the environment has
                // no ambient loop, and can borrow its mixer group.
                Ambience.AmbientSource = ___m_ambientLoopSource;
                // AmbientFactor holds the product of every active effect's duck, e.g. RainOnRoof
                // at full blend (0.3) times IndoorQuiet at full blend (0.4) gives 0.12.
                Ambience.AmbientDuck.Post(___m_ambientLoopSource, Ambience.AmbientFactor);
            }
            catch (Exception ex) { VLog.Once("Ambience: ambient postfix", ex); }
        }
    }

    /// <summary>
    /// Around AudioMan.UpdateWindAmbience(): scales the wind loop volume by this frame's wind factor.
    /// </summary>
    [HarmonyPatch(typeof(AudioMan), "UpdateWindAmbience")]
    internal static class AudioMan_UpdateWindAmbience_Ambience
    {
        private static void Prefix(AudioSource ___m_windLoopSource)
        {
            try { Ambience.WindDuck.Pre(___m_windLoopSource); }
            catch (Exception ex) { VLog.Once("Ambience: wind prefix", ex); }
        }

        private static void Postfix(AudioSource ___m_windLoopSource)
        {
            try { Ambience.WindDuck.Post(___m_windLoopSource, Ambience.WindFactor); }
            catch (Exception ex) { VLog.Once("Ambience: wind postfix", ex); }
        }
    }

    /// <summary>
    /// Around AudioMan.UpdateOceanAmbiance(): scales the ocean loop volume by this frame's ocean factor.
    /// </summary>
    [HarmonyPatch(typeof(AudioMan), "UpdateOceanAmbiance")]
    internal static class AudioMan_UpdateOceanAmbiance_Ambience
    {
        private static void Prefix(AudioSource ___m_oceanAmbientSource)
        {
            try { Ambience.OceanDuck.Pre(___m_oceanAmbientSource); }
            catch (Exception ex) { VLog.Once("Ambience: ocean prefix", ex); }
        }

        private static void Postfix(AudioSource ___m_oceanAmbientSource)
        {
            try { Ambience.OceanDuck.Post(___m_oceanAmbientSource, Ambience.OceanFactor); }
            catch (Exception ex) { VLog.Once("Ambience: ocean postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCamera_LateUpdate_Ambience
    {
        /// <summary>
        /// Runs after the camera has moved for the frame, so effects that place sounds relative to
        /// gc.transform use this frame's position.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            try { Effects.CameraTick(__instance); }
            catch (Exception ex) { VLog.Once("Ambience: CameraTick", ex); }
        }
    }

    /// <summary>
    /// Stops every effect when the game camera is destroyed, so no sound outlives it.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "OnDestroy")]
    internal static class GameCamera_OnDestroy_Ambience
    {
        private static void Postfix()
        {
            try { Effects.StopAll(); }
            catch (Exception ex) { VLog.Once("Ambience: GameCamera.OnDestroy", ex); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class Player_OnDestroy_Ambience
    {
        /// <summary>
        /// Other players' characters are destroyed too, for example when they leave, so only the
        /// local player's destruction stops the effects.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer) Effects.StopAll();
            }
            catch (Exception ex) { VLog.Once("Ambience: Player.OnDestroy", ex); }
        }
    }

    /// <summary>
    /// Registers the effects, binds their config and attaches each patch on its own, so a patch that no
    /// longer fits switches off only its own part.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class DorroZoPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.ambience";
        public const string NAME = "ZalneNex Ambience";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static DorroZoPlugin Instance;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            Effects.All.Add(new RainOnRoof());
            Effects.All.Add(new IndoorQuiet());
            Effects.All.Add(new DistantNightSounds());
            Effects.All.Add(new LowHealthHeartbeat());
            Effects.Bind(Config);

            var harmony = new Harmony(GUID);
            var patches = new[]
            {
                typeof(AudioMan_UpdateAmbientLoop_Ambience),
                typeof(AudioMan_UpdateWindAmbience_Ambience),
                typeof(AudioMan_UpdateOceanAmbiance_Ambience),
                typeof(GameCamera_LateUpdate_Ambience),
                typeof(GameCamera_OnDestroy_Ambience),
                typeof(Player_OnDestroy_Ambience)
            };

            int attached = 0;
            foreach (Type patch in patches)
            {
                try
                {
                    // Patch returns the methods that were patched, so null or an empty list means
                    // the target method was not found. Each class sits in its own try, so one
                    // failing class leaves the others attached.
                    List<MethodInfo> done = harmony.CreateClassProcessor(patch).Patch();
                    if (done == null || done.Count == 0)
                        Log.LogWarning($"ZalneNex Ambience: patch {patch.Name} attached to nothing - that part is off.");
                    else attached++;
                }
                catch (Exception ex) { Log.LogWarning($"ZalneNex Ambience: patch {patch.Name} failed ({ex.Message}) - that part is off."); }
            }

            // Reports, for example, 5/6 when one hook target has gone missing.
            Log.LogInfo($"ZalneNex Ambience {VERSION} loaded: {Effects.All.Count} effects, {attached}/{patches.Length} patches.");
        }

        private void Start()
        {
            try
            {
                // This runs in Start rather than in Awake. GetType with false returns null instead
                // of throwing for a missing type, and the empty catch keeps any reflection failure
                // from stopping the plugin.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetType("BeowulfVisuals.RainOnRoof", false) != null)
                    {
                        Log.LogWarning("ZalneNex Ambience: an older Beowulf Visuals with the same sound effects is loaded too - update it (or switch its RainOnRoof / IndoorQuiet / DistantNightSounds / LowHealthHeartbeat off), or every sound is changed twice.");
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Polled every frame so the self-test can react to input and state as it changes.
        /// </summary>
        private void Update() { SelfTest.Poll(this); }
    }
}

using System;
using UnityEngine;

namespace DorroZo
{
    // Scales one AudioSource's volume and restores the game's own value when released.
    internal sealed class Duck
    {
        internal readonly string Name;
        internal AudioSource Src;
        internal bool On;
        internal float Game = -1f;   // the game's own volume, as first seen
        internal float Written = -1f;
        internal float LastRatio = 1f; // the ratio this frame applied

        internal Duck(string name) { Name = name; }
        internal void Pre(AudioSource s)
        {
            // If something else rewrote the volume this frame, the game's value has changed
            // and this flag must not write back what it read last time.
            if (On && s != null && s == Src && s.volume == Written) s.volume = Game;
        }
        internal void Post(AudioSource s, float k)
        {
            if (s == null) return;
            // A ratio at or near 1 leaves the volume alone, so the game's own writes are not
            // overwritten needlessly.
            if (k >= 0.9999f) { On = false; LastRatio = 1f; return; } // never fight when we have nothing to give
            Src = s;
            // Example: game volume 0.8 and k 0.5 give Written 0.4; Pre or Release later puts 0.8
            // back if the volume is still 0.4.
            Game = s.volume;
            Written = Game * k;
            s.volume = Written;
            On = true;
            LastRatio = k;
        }
        internal void Release()
        {
            // Writes Game back only if nothing else has changed the volume since our write.
            if (On && Src != null && Src.volume == Written) Src.volume = Game;
            On = false; LastRatio = 1f;
        }
    }

    // The shared ducks for the game's ambient loop, wind and ocean, and the factors effects may lower each frame.
    internal static class Ambience
    {
        internal static readonly Duck AmbientDuck = new Duck("ambient loop");
        internal static readonly Duck WindDuck = new Duck("wind");
        internal static readonly Duck OceanDuck = new Duck("ocean");

        // The ratios the ducks may take this frame; reset to 1 by BeginFrame.
        internal static float AmbientFactor = 1f, WindFactor = 1f, OceanFactor = 1f;
        internal static void BeginFrame() { AmbientFactor = 1f; WindFactor = 1f; OceanFactor = 1f; }

        internal static AudioSource AmbientSource;

        internal static bool AnyDuckOn { get { return AmbientDuck.On || WindDuck.On || OceanDuck.On; } }
        internal static void ReleaseAll() { BeginFrame(); AmbientDuck.Release(); WindDuck.Release(); OceanDuck.Release(); }

    }

    // Forwards Unity's OnGUI to the effects that want it.
    internal sealed class AmbienceHost : MonoBehaviour
    {
        void OnGUI()
        {
            foreach (Effect e in Effects.All) if (e.WantsGui) try { e.OnGUI(); } catch (Exception ex) { VLog.Once("Ambience: OnGUI " + e.Key, ex); }
        }
    }
}

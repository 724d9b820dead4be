/*
 * Checks when the distant night sound plays, where it is placed and what holds it back, by forcing
 * tries and stepping the world frame by frame. Plays counts started sounds, so comparing it before
 * and after a step shows whether one started. Note holds the reason the last try was held. A last
 * test covers finding clips in the scene, in status effects and through a prefab-child scan that
 * runs over several frames.
 */
using System.Collections.Generic;
using DorroZo;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DistantTests
    {
        static DistantNightSounds Distant { get { return Effects.Get<DistantNightSounds>(); } }

        // Forces a try now, as the self-test does, and says whether a sound started.
        static bool TryNow()
        {
            int plays = Distant.Plays;
            Distant.ForceNowForTest();
            // One frame is enough for a forced try to start its sound, so a false result means the
            // try was held.
            Game.World.Run(World.FrameSeconds);
            return Distant.Plays > plays;
        }

        [Fact]
        public void AtNightAFarOffCreatureSoundOfTheBiomePlaysAndEnds()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("time 0.95", "biome BlackForest");
                int plays = Distant.Plays;
                // Steps at most 250 s of frames and stops at the first play, so the test fails
                // instead of looping forever if nothing starts.
                for (int i = 0; i < 250 / World.FrameSeconds && Distant.Plays == plays; i++) Game.World.Run(World.FrameSeconds);
                Assert.Equal(plays + 1, Distant.Plays);
                AudioSource s = Game.Source("DistantNight");
                Vector3 cam = Game.World.Camera.transform.position;
                // The sound must be 60 to 120 m from the camera and 0 to 10 m above it, with 0.1 m
                // of slack for float error.
                Assert.InRange(Vector3.Distance(s.transform.position, cam), 59.9f, 120.1f);
                Assert.InRange(s.transform.position.y - cam.y, 0f, 10f);
                Assert.InRange(s.volume, 0.25f, 0.4f);
                Assert.InRange(s.pitch, 0.9f, 1.05f);
                Assert.Equal(2200f, s.GetComponent<AudioLowPassFilter>().cutoffFrequency);
                Assert.Equal("SFX", s.outputAudioMixerGroup.name);
                Assert.Contains(s.clip.name, Distant.SoundsFor(Heightmap.Biome.BlackForest));

                // The camera moves on: the sound keeps up, at most 120 m away.
                Game.World.Player.transform.position = Game.World.Player.transform.position + new Vector3(300f, 0f, 0f);
                Game.Do("wait 0.1");
                // After the 300 m move the lower bound is 50 m, looser than the 60 m checked at
                // placement.
                Assert.InRange(Vector3.Distance(s.transform.position, Game.World.Camera.transform.position), 50f, 120.1f);
                Game.Do("wait 5");
                Assert.False(s.isPlaying);
            });
        }

        [Fact]
        public void ARaidABossOrACreatureInAFightNearbyHoldsTheSound()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("time 0.95", "wait 0.5");
                // Each setup is paired with the expected hold reason, or with null when the try
                // must play. The pairs bracket the limits: a boss holds at 140 m but not at 160 m,
                // and a creature with a target holds at 30 m but not at 45 m. At 30 m, a tamed
                // creature or one without a target does not hold.
                var cases = new List<(string, string)>
                {
                    ("raid on", "held: raid"), ("creature 140 boss", "held: boss"), ("creature 30 target", "held: combat"),
                    ("creature 30 target tamed", null), ("creature 45 target", null), ("creature 30", null), ("creature 160 boss", null),
                };
                foreach ((string setup, string held) in cases)
                {
                    // Raid and creature are cleared first so that no earlier case carries over
                    // into the next.
                    Game.Do("raid off", "creature none", setup, "wait 0.3");
                    Assert.Equal(held == null, TryNow());
                    if (held != null) Assert.Equal(held, Distant.Note);
                }

                // A held sound is tried again 15 s later.
                Game.Do("creature none", "creature 30 target", "wait 0.3");
                Assert.False(TryNow());
                int plays = Distant.Plays;
                // With the creature gone, the retry falls due 15 s after the held try: nothing has
                // played by 14.5 s, and one sound has played by 15.5 s.
                Game.Do("creature none", "wait 14.5");
                Assert.Equal(plays, Distant.Plays);
                Game.Do("wait 1");
                Assert.Equal(plays + 1, Distant.Plays);
            });
        }

        [Fact]
        public void NothingByDayUnderCoverInABaseWhenDeadOrInABiomeWithoutSounds()
        {
            Game.Run(() =>
            {
                // Each blocker gets its own fresh world at night, and the setup text doubles as
                // the failure message.
                foreach (string setup in new[] { "time 0.5", "roof on", "shelter on", "interior on", "base on", "health 0" })
                {
                    Game.Fresh();
                    Game.Do("time 0.95", setup, "wait 0.5");
                    Assert.False(TryNow(), setup);
                }
                Game.Fresh();
                Game.Do("time 0.95", "biome Ocean", "wait 0.5");
                Assert.False(TryNow());
                Assert.Equal("no sound for Ocean", Distant.Note);
            });
        }

        [Fact]
        public void SoundsAreFoundInTheSceneInStatusEffectsAndByAScanOfPrefabChildren()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                string before = Game.Log;
                Assert.Equal("sfx_wolf_haul", Fx.ClipOf("sfx_wolf_haul").name);
                Assert.Equal("sfx_blob_idle", Fx.ClipOf("sfx_blob_idle").name);
                Assert.Equal("sfx_fenring_howl", Fx.ClipOf("sfx_fenring_howl").name);

                // Two prefabs of this test's own, each with a sound child: one first, one last.
                List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
                foreach (string name in new[] { "Boar", "Hare" })
                {
                    var child = new GameObject("sfx_" + name.ToLowerInvariant());
                    // AudioClip.Create with 44100 samples at 44100 Hz gives a one-second mono clip
                    // named after the child.
                    child.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(child.name, 44100, 1, 44100, false) };
                    var root = new GameObject(name);
                    child.transform.SetParent(root.transform, false);
                    // Boar goes to the front of the prefab list and Hare to its end, so a scan
                    // reaches one first and the other last.
                    if (name == "Boar") prefabs.Insert(0, root); else prefabs.Add(root);
                }
                // Neither name is found yet, and these misses leave the scan running.
                Assert.Null(Fx.ClipOf("sfx_hare"));
                Assert.Null(Fx.ClipOf("sfx_nowhere"));
                Assert.True(Fx.Scanning);
                Game.World.Run(World.FrameSeconds);
                // Asked for mid-scan, past its prefab: the scan starts again.
                Assert.Null(Fx.ClipOf("sfx_boar"));
                Game.World.Run(World.FrameSeconds);
                Assert.True(Fx.Scanning);
                Game.Do("wait 0.1");
                Assert.False(Fx.Scanning);
                Assert.Equal("sfx_hare", Fx.ClipOf("sfx_hare").name);
                Assert.Equal("sfx_boar", Fx.ClipOf("sfx_boar").name);
                // Each unknown name is asked for twice, yet the log counts below expect each miss
                // to be reported only once.
                Assert.Null(Fx.ClipOf("sfx_nowhere"));
                Assert.Null(Fx.ClipOf("Prefab7"));
                Assert.Null(Fx.ClipOf("Prefab7"));
                string log = Game.Log.Substring(before.Length);
                Assert.Contains("sound 'sfx_boar' found as a child of the prefab 'Boar'", log);
                Assert.Equal(1, Game.Count(log, "'sfx_nowhere' not found anywhere"));
                Assert.Equal(1, Game.Count(log, "'Prefab7' has no clip"));
            });
        }
    }
}

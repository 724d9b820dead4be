/*
 * Lowers the player's health and checks the heartbeat sound, the darkened screen edges and the
 * low-pass filter on the audio listener, then checks that all of it is removed once health
 * recovers. Further tests pin the on and off thresholds, leave a listener filter added by someone
 * else untouched, and follow the muffle to a newly created listener.
 */
using DorroZo;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HeartbeatTests
    {
        static LowHealthHeartbeat Heart { get { return Effects.Get<LowHealthHeartbeat>(); } }

        [Fact]
        public void UnderAQuarterHealthTheHeartBeatsTheEdgesDarkenAndTheWorldIsMuffled()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                int beats = Heart.Beats;
                Game.Do("health 15", "wait 3");
                // At 15 % the danger is 0.6: strength 0.76, 94.4 bpm.
                const float k = 0.76f;
                // At 94.4 bpm about 1.57 beats fall in each second, so 3 to 5 beats in three
                // seconds allows for the start-up.
                Assert.InRange(Heart.Beats - beats, 3, 5);
                AudioSource beat = Game.Source("Heartbeat");
                Assert.Equal("DorroZo_Heartbeat", beat.clip.name);
                Assert.Equal(0.5f, beat.clip.length);
                // Bypassing listener effects keeps the heartbeat itself out of the listener's
                // low-pass filter.
                Assert.True(beat.bypassListenerEffects);
                Assert.Equal(0.6f * k, beat.volume, 3);
                Engine.Drawing edges = Assert.Single(Engine.Drawn);
                // The edge drawing covers the whole 1920 × 1080 screen. Its texture is clear at
                // (64, 64) and opaque at its corner.
                Assert.Equal(new[] { 0f, 0f, 1920f, 1080f }, new[] { edges.Rect.x, edges.Rect.y, edges.Rect.width, edges.Rect.height });
                Assert.Equal(0.6f * k, edges.Color.a, 3);
                var tex = (Texture2D)edges.Texture;
                Assert.Equal(0, tex.Uploaded(64, 64).a);
                Assert.Equal(255, tex.Uploaded(0, 0).a);
                // Lerp(22000, 2600, 0.76) = 22000 − 19400 × 0.76 = 7256 Hz.
                Assert.Equal(Mathf.Lerp(22000f, 2600f, k), Game.Listener.GetComponent<AudioLowPassFilter>().cutoffFrequency, 0);

                Game.Do("health 100", "wait 2");
                Assert.Empty(Engine.Drawn);
                Assert.Null(Game.Listener.GetComponent<AudioLowPassFilter>());
                Assert.False(Heart.Busy);
            });
        }

        [Fact]
        public void OnUnder25PercentOffOnlyAbove30AndWhenDead()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                // Each step keeps the state left by the one before. 30 is on only because 24
                // switched it on, while 28 and 31 are off; 0 turns it off even though it is below
                // the threshold.
                foreach ((string health, bool on) in new[] { ("28", false), ("24", true), ("30", true), ("31", false), ("10", true), ("0", false) })
                {
                    Game.Do("health " + health, "wait 0.3");
                    Assert.True(on == Heart.Want, health + " %");
                }
            });
        }

        [Fact]
        public void AListenerWithAnotherModsLowPassIsLeftAlone()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                AudioLowPassFilter theirs = Game.Listener.gameObject.AddComponent<AudioLowPassFilter>();
                theirs.cutoffFrequency = 1234f;
                string before = Game.Log;
                Game.Do("health 15", "wait 3", "health 100", "wait 2");
                // The existing filter stays the only one, inactive children included, and its
                // cutoff is unchanged. The warning is logged once.
                Assert.Same(theirs, Assert.Single(Game.Listener.gameObject.GetComponentsInChildren<AudioLowPassFilter>(true)));
                Assert.Equal(1234f, theirs.cutoffFrequency);
                Assert.Equal(1, Game.Count(Game.Log.Substring(before.Length), "the listener already has a low-pass filter"));
                Object.Destroy(theirs);
            });
        }

        [Fact]
        public void TheMuffleMovesToANewActiveListener()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("health 15", "wait 2");
                GameObject cam = Game.World.Camera.gameObject;
                Object.Destroy(Game.Listener);
                var ear = new GameObject("Ear");
                ear.transform.SetParent(cam.transform, false);
                ear.AddComponent<AudioListener>();
                Game.Do("wait 0.5");
                // The filter has left the camera, whose listener was destroyed, and now sits on
                // the new listener's object.
                Assert.Null(cam.GetComponent<AudioLowPassFilter>());
                Assert.NotNull(ear.GetComponent<AudioLowPassFilter>());
                Game.Do("health 100", "wait 2");
                Assert.Null(ear.GetComponent<AudioLowPassFilter>());
                Game.Do("leave", "join");
            });
        }
    }
}

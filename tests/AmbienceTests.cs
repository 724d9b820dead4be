/*
 * Scripts a fresh game world through weather, roof, shelter, interior and base switches, then
 * checks the ambient, wind, ocean and roof rain volumes once the fades have settled. Expected
 * volumes are written as products of a loop's undisturbed level and each active duck factor, so
 * ducks that are on together must multiply. The static properties fetch the effect and the loop
 * sources again on every access.
 */
using DorroZo;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AmbienceTests
    {
        static RainOnRoof Roof { get { return Effects.Get<RainOnRoof>(); } }
        static AudioSource Amb { get { return Game.Loop("m_ambientLoopSource"); } }
        static AudioSource Wind { get { return Game.Loop("m_windLoopSource"); } }
        static AudioSource Ocean { get { return Game.Loop("m_oceanAmbientSource"); } }

        [Fact]
        public void RainOnTheRoofPlaysAMuffledRainLoopAndDucksTheAmbientLoop()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("weather Rain", "roof on", "wait 3");
                AudioSource roof = Game.Source("RoofRain");
                // Three seconds in, the fades have settled. The roof loop plays at 0.9 × 0.6 =
                // 0.54 through the ambient loop's mixer group, while the ambient loop sits at 0.3
                // × 0.6 = 0.18.
                Assert.True(roof.isPlaying);
                Assert.Equal("rain_loop", roof.clip.name);
                Assert.Equal(700f, roof.GetComponent<AudioLowPassFilter>().cutoffFrequency);
                Assert.Equal(0.9f * 0.6f, roof.volume, 4);
                Assert.Same(Amb.outputAudioMixerGroup, roof.outputAudioMixerGroup);
                Assert.Equal(0.3f * 0.6f, Amb.volume, 4);

                Game.Do("roof off", "wait 3");
                Assert.False(roof.isPlaying);
                // With the roof off, the ambient loop must be back at exactly 0.6, with no
                // rounding left behind by the duck.
                Assert.Equal(0.6f, Amb.volume);
                Assert.Equal(Game.Target, Amb.volume);
            });
        }

        [Fact]
        public void IndoorQuietFadesTheThreeLoopsDownAndHandsThemBackExactly()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("shelter on", "wait 0.8");
                // At 0.8 s the level must lie between 0.164 and 0.396. It has moved off 0.4 but
                // has not yet reached the settled 0.16.
                Assert.InRange(Amb.volume, 0.4f * 0.41f, 0.4f * 0.99f);
                Game.Do("wait 2");
                Assert.Equal(0.4f * 0.4f, Amb.volume, 4);
                Assert.Equal(0.3f * 0.4f, Wind.volume, 4);
                Assert.Equal(0.3f * 0.4f, Ocean.volume, 4);

                Game.Do("shelter off", "wait 3");
                Assert.Equal(0.4f, Amb.volume);
                Assert.Equal(0.3f, Wind.volume);
                Assert.Equal(0.3f, Ocean.volume);
            });
        }

        [Fact]
        public void RoofAndIndoorDucksMultiplyAndAnInteriorInTheRainHasNoRoofLoop()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("weather Rain", "roof on", "shelter on", "wait 3");
                // The 0.3 roof duck and the 0.4 shelter duck multiply: 0.6 × 0.3 × 0.4 = 0.072.
                // Wind gets only the shelter factor, 0.5 × 0.4 = 0.2.
                Assert.Equal(0.6f * 0.3f * 0.4f, Amb.volume, 4);
                Assert.Equal(0.5f * 0.4f, Wind.volume, 4);

                Game.Do("shelter off", "interior on", "wait 3");
                // An interior under rain starts no roof loop and keeps only the 0.4 duck, so the
                // ambient loop settles at 0.24.
                Assert.False(Roof.Playing);
                Assert.Equal(0.6f * 0.4f, Amb.volume, 4);

                Game.Do("interior off", "roof off", "wait 3");
                Assert.Equal(0.6f, Amb.volume);
                Assert.Equal(0.5f, Wind.volume);
            });
        }

        [Fact]
        public void ABaseCountsOnlyUnderARoof()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("base on", "wait 3");
                Assert.Equal(0.4f, Amb.volume);
                // The base alone left the ambient loop at 0.4. With the roof on as well, the 0.4
                // factor applies: 0.16.
                Game.Do("roof on", "wait 3");
                Assert.Equal(0.4f * 0.4f, Amb.volume, 4);
            });
        }

        [Fact]
        public void AVolumeTheGameWroteSinceTheDuckIsNeverOverwrittenWithAStaleOne()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.Do("weather Rain", "roof on", "wait 3");
                // The game writes 0.9 between two frames: the next frame ducks from what it wrote, faded on.
                Amb.volume = 0.9f;
                Game.World.Run(World.FrameSeconds);
                // The expected value is the written 0.9 moved down 0.5 per second for one frame,
                // then multiplied by the 0.3 duck.
                Assert.Equal((0.9f - 0.5f * World.FrameSeconds) * 0.3f, Amb.volume, 4);

                // Switched off after the game wrote again: the game's value stays.
                Amb.volume = 0.5f;
                Effects.CfgAll.Value = false;
                // No frame has run since the switch, so the tear-down happens at once. It leaves
                // the game's 0.5 rather than restoring an older value, and a second later the loop
                // is back at 0.6.
                Assert.Equal(0.5f, Amb.volume);
                Game.Do("wait 1");
                Assert.Equal(0.6f, Amb.volume);
            });
        }

        [Fact]
        public void AWetWeatherWithoutAnyClipPlaysNothingAndSaysSoOnce()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Game.World.Env.m_environments.Add(new EnvSetup { m_name = "Sleet", m_isWet = true, m_windVol = 0.5f });
                string before = Game.Log;
                Game.Do("weather Sleet", "roof on", "wait 3");
                Assert.False(Roof.Playing);
                Assert.Equal("no rain clip", Roof.Note);
                // Only log text written after the snapshot is counted, and three seconds of frames
                // must produce the warning exactly once.
                Assert.Equal(1, Game.Count(Game.Log.Substring(before.Length), "has no ambient rain loop"));
            });
        }
    }
}

/*
 * Checks the ways the effects are stopped: the master switch, a single effect's switch, a switch
 * changed off the main thread, the player exclusion lists, leaving the world, and a dedicated
 * server. Busy starts rain on the roof with a low heartbeat in a fresh world. Quiet requires every
 * flag it reads to be off and the ambient loop back at exactly 0.6.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DorroZo;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SwitchTests
    {
        static RainOnRoof Roof { get { return Effects.Get<RainOnRoof>(); } }
        static LowHealthHeartbeat Heart { get { return Effects.Get<LowHealthHeartbeat>(); } }
        static AudioSource Amb { get { return Game.Loop("m_ambientLoopSource"); } }

        // Rain on the roof and a low heartbeat, both going.
        static void Busy()
        {
            Game.Fresh();
            Game.Do("weather Rain", "roof on", "health 15", "wait 3");
            Assert.True(Roof.Playing && Heart.MuffleOn && Fx.GuiOn);
        }

        static bool Quiet { get { return !Roof.Playing && !Heart.MuffleOn && !Heart.Playing && !Fx.GuiOn && !Ambience.AnyDuckOn && Amb.volume == 0.6f; } }

        [Fact]
        public void TheMasterSwitchTearsEverythingDownInTheSameFrameAndBringsItBack()
        {
            Game.Run(() =>
            {
                Busy();
                Effects.CfgAll.Value = false;
                // No frame runs between the switch and the check, so the tear-down must happen as
                // the value changes.
                Assert.True(Quiet);
                Game.Do("wait 1");
                Assert.True(Quiet);
                // After a second of frames, no low-pass filter is left on the listener.
                Assert.Null(Game.Listener.GetComponent<AudioLowPassFilter>());
                Effects.CfgAll.Value = true;
                Game.Do("wait 3");
                Assert.True(Roof.Playing && Heart.MuffleOn);
            });
        }

        [Fact]
        public void AnEffectsSwitchTearsDownOnlyThatEffect()
        {
            Game.Run(() =>
            {
                Busy();
                Game.Do("config Effects RainOnRoof false");
                // The roof stops at once while the heartbeat muffle keeps going. The ambient loop
                // is checked for 0.6 only after the fade.
                Assert.False(Roof.Playing);
                Assert.True(Heart.MuffleOn);
                Game.Do("wait 3");
                Assert.Equal(0.6f, Amb.volume);
                Game.Do("config Effects RainOnRoof true", "wait 3");
                Assert.True(Roof.Playing);
            });
        }

        [Fact]
        public void ASwitchTurnedOffOnAnotherThreadIsHandledAtTheNextFrame()
        {
            Game.Run(() =>
            {
                Busy();
                Task.Run(() => { Roof.Enabled.Value = false; Effects.CfgAll.Value = false; }).Wait();
                // The change made on the worker thread leaves everything running until the next
                // frame. One frame then makes everything quiet and the roof blend zero.
                Assert.True(Roof.Playing && Heart.MuffleOn);
                Game.World.Run(Host.World.FrameSeconds);
                Assert.True(Quiet);
                Assert.Equal(0f, Roof.Blend);
            });
        }

        [Fact]
        public void APlayerOnExcludePlayersOrWithoutAnIdGetsEverythingOff()
        {
            Game.Run(() =>
            {
                // The cases cover both entries of the default list, a list mixing semicolon, space
                // and comma separators with two invalid entries, and a player ID of 0.
                foreach (string setup in new[] { "id 1723951585", "id -357758456", "config Players ExcludePlayers 7;12345 x,0", "id 0" })
                {
                    Busy();
                    string before = Game.Log;
                    Game.Do(setup, "wait 0.5");
                    Assert.False(Effects.Allowed, setup);
                    Assert.True(Quiet, setup);
                    Game.Do("wait 1");
                    string log = Game.Log.Substring(before.Length);
                    // Over 1.5 s the notice is logged only once per case.
                    Assert.Equal(1, Game.Count(log, "OFF for this player"));
                    if (setup.StartsWith("config", StringComparison.Ordinal))
                    {
                        Assert.Contains("ExcludePlayers entry 'x' is not a player ID - skipped.", log);
                        Assert.Contains("ExcludePlayers entry '0' is not a player ID - skipped.", log);
                    }
                }
                Game.Do("id 12345", "wait 0.5");
                Assert.True(Effects.Allowed);
            });
        }

        [Fact]
        public void ZalneNexTweaksListsDecideBeforeTheConfigList()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                var balance = new ZalneNexBalance.Balance();
                ZalneNexBalance.Balance.Current = balance;
                // While a balance object is current its lists decide, so having 12345 in the
                // config list alone leaves the player allowed.
                Game.Do("config Players ExcludePlayers 12345", "wait 0.5");
                Assert.True(Effects.Allowed);
                Game.Do("config Players ExcludePlayers 7", "tweaks exclude 12345", "wait 0.5");
                Assert.Equal("player 12345 is in ZalneNexTweaks' [immersion] exclude_players", Effects.AllowedWhy);
                balance.ImmersionExcludePlayers.Clear();
                Game.Do("tweaks lookonly 12345", "wait 0.5");
                Assert.Equal("player 12345 is a [seasons_look_only] player", Effects.AllowedWhy);
                balance.SeasonsLookOnlyPlayers.Clear();
                Game.Do("tweaks immersion off", "wait 0.5");
                // Turning immersion off in the balance switches the effects off. The log says only
                // once where the excluded players come from.
                Assert.False(Effects.Allowed);
                Assert.Equal(1, Game.Count(Game.Log, "excluded players come from ZalneNexTweaks balance"));
            });
        }

        [Fact]
        public void LeavingTheWorldStopsEverythingAndAnotherPlayerLeavingDoesNot()
        {
            Game.Run(() =>
            {
                Busy();
                var other = new GameObject("Other").AddComponent<Player>();
                // Destroying some other Player leaves the effects running.
                UnityEngine.Object.Destroy(other.gameObject);
                Game.Do("wait 0.1");
                Assert.True(Roof.Playing);

                UnityEngine.Object.Destroy(Game.World.Player.gameObject);
                Game.Do("wait 0.1");
                Assert.True(Quiet);
                Game.Do("leave", "join", "roof on", "health 15", "wait 3");
                Assert.True(Roof.Playing);
                // Losing the camera silences everything, just as losing the local player did.
                UnityEngine.Object.Destroy(Game.World.Camera.gameObject);
                Game.Do("wait 0.1");
                Assert.True(Quiet);

                // No player (a menu), the camera still there: what is left is silenced.
                Busy();
                Player.m_localPlayer = null;
                Game.Do("wait 0.1");
                Assert.True(Quiet);
                // The local player is put back so the world is as it was before this step.
                Player.m_localPlayer = Game.World.Player;
            });
        }

        [Fact]
        public void TheOlderBeowulfVisualsIsWarnedAbout()
        {
            // Start runs before the first frame's Update, so one frame is run first.
            Game.Run(() => { Game.Do("wait 0.1"); Assert.Contains("an older Beowulf Visuals with the same sound effects is loaded too", Game.Log); });
        }

        [Fact]
        public void NothingRunsOnADedicatedServer()
        {
            // Runs the host as a separate dedicated-server process and feeds it the script on
            // standard input.
            var start = new ProcessStartInfo("dotnet", "Host.dll --dedicated --game " + Path.Combine(Game.Folder, "server"))
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process host = Process.Start(start);
            host.StandardInput.Write("weather Rain\nroof on\nhealth 10\ntime 0.95\nwait 3\nstate\n");
            // Closing the input ends the script, and the host then exits.
            host.StandardInput.Close();
            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // block the child process.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Contains("6/6 patches", output);
            // The patches apply, yet no player is ever judged. The rain ambient loop keeps its
            // 0.6, no listener filter appears and nothing plays.
            Assert.DoesNotContain("for this player", output);
            Assert.Contains("loops: ambient 'rain_loop' 0.600", output);
            Assert.Contains("listener low-pass: none", output);
            Assert.DoesNotContain("playing", output);
        }
    }
}

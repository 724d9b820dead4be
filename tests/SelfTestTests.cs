/*
 * Starts the built-in self-test by writing a trigger file in the config folder and lets 200 s of
 * game time pass. It then checks the log for zero failures and checks that every setting the
 * self-test touched is back as it was.
 */
using System.IO;
using DorroZo;
using Xunit;

namespace Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void TheSelfTestRunsToItsEndWithNoFailAndPutsEverythingBack()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                // A current balance object listing one player, a disabled effect, an edited
                // exclude list and 80 health give the self-test a state it must restore.
                var balance = new ZalneNexBalance.Balance();
                balance.ImmersionExcludePlayers.Add(1723951585L);
                ZalneNexBalance.Balance.Current = balance;
                Game.Do("config Effects IndoorQuiet false", "config Players ExcludePlayers 1723951585, -357758456, 7", "health 80");
                string trigger = Path.Combine(BepInEx.Paths.ConfigPath, "DorroZo.autotest.txt");
                File.WriteAllText(trigger, "");
                string before = Game.Log;
                Game.Do("wait 200");
                string log = Game.Log.Substring(before.Length);
                Assert.Contains("selftest start", log);
                Assert.Matches(@"selftest done, 0 FAIL, \d+ PASS", log);
                Assert.Contains("PASS exclusion: ZalneNexTweaks' live list - player 1723951585 off", log);
                Assert.Contains("Beowulf Visuals with the same effects is installed too - switched off for this test", log);
                Assert.True(BeowulfVisuals.Visuals.CfgAll.Value);
                // When it finishes, the trigger file is gone and a file with the .done extension
                // exists in its place.
                Assert.True(File.Exists(Path.ChangeExtension(trigger, ".done")) && !File.Exists(trigger));

                Assert.True(Effects.CfgAll.Value);
                Assert.False(Effects.Get<IndoorQuiet>().Enabled.Value);
                Assert.Equal("1723951585, -357758456, 7", Exclusion.CfgExclude.Value);
                Assert.Equal(80f, Game.World.Player.GetHealth());
                // The environment's debug fields are back to no forced environment and no forced
                // time of day.
                Assert.Equal("", Game.World.Env.m_debugEnv);
                Assert.False(Game.World.Env.m_debugTimeOfDay);
                Assert.Equal(0.5f, Game.World.Env.m_debugTime);
            });
        }
    }
}

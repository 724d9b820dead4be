/*
 * Checks that loading the plug-in logs its effect and patch counts, registers the four effects in
 * a fixed order and writes the config file with its sections and default values. It then checks
 * that a game frame reaches the player check through a patch.
 */
using System.IO;
using DorroZo;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void TheLoaderStartsThePlugInWithItsEffectsConfigAndPatches()
        {
            Game.Run(() =>
            {
                Game.Fresh();
                Assert.Contains("ZalneNex Ambience 1.0.0 loaded: 4 effects, 6/6 patches.", Game.Log);
                Assert.Equal(new[] { "RainOnRoof", "IndoorQuiet", "DistantNightSounds", "LowHealthHeartbeat" }, Effects.All.ConvertAll(e => e.Key));
                string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "zalnenex.ambience.cfg"));
                foreach (string line in new[] { "[General]", "Enabled = true", "[Effects]", "RainOnRoof = true", "IndoorQuiet = true",
                    "DistantNightSounds = true", "LowHealthHeartbeat = true", "[Players]", "ExcludePlayers = 1723951585, -357758456" })
                    Assert.Contains(line, cfg);
                // A frame of the game reaches the camera tick through the patch: it evaluates the player.
                Exclusion.CfgExclude.Value = "12345";
                // Excluding 12345, the ID of the fresh world's player, shows up in AllowedWhy
                // after one short wait.
                Game.Do("wait 0.3");
                Assert.Equal("player 12345 is in ExcludePlayers (config)", Effects.AllowedWhy);
            });
        }
    }
}

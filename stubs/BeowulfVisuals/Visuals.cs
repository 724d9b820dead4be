// Stand-in for the older Beowulf Visuals mod: a plug-in with its own config, whose master switch
// CfgAll the mod turns off during its self-test, and its RainOnRoof class the mod looks for by name.
using BepInEx;
using BepInEx.Configuration;

namespace BeowulfVisuals
{
    [BepInPlugin("beowulf.visuals", "Beowulf Visuals", "0.9.0")]
    public class Visuals : BaseUnityPlugin
    {
        public static ConfigEntry<bool> CfgAll;

        void Awake() { CfgAll = Config.Bind("General", "Enabled", true, "Beowulf Visuals on this PC."); }
    }

    public class RainOnRoof { }
}

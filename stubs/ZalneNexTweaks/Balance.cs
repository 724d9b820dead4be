// Stand-in for the ZalneNexTweaks mod's balance: the server's [immersion] and [seasons_look_only]
// settings as the mod reads them, by name. The host sets Current and its lists.
using System.Collections.Generic;

namespace ZalneNexBalance
{
    public class Balance
    {
        public static Balance Current { get; set; } = new Balance();

        public HashSet<long> ImmersionExcludePlayers = new HashSet<long>();
        public HashSet<long> SeasonsLookOnlyPlayers = new HashSet<long>();
        public bool ImmersionEnabled = true;
    }
}

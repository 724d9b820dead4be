/*
 * Works out, once per evaluation, where the local player stands and whether the effects may play
 * for them at all. Cond.Evaluate copies the player's roof, shelter, interior, base, weather,
 * night, biome, health and death state into static fields that effects read afterwards, and test
 * overrides can replace the game's answers. Exclusion checks the local player ID against a balance
 * object found by reflection in any loaded assembly, and falls back to the ExcludePlayers config
 * list when that object isn't readable. The reflection lookup runs only once and its result is
 * cached in static fields.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;

namespace DorroZo
{
    // Structure detection, read once per evaluation: Player.InShelter, Player.InInterior, Player.IsDead,
    // EffectArea.IsPointInsideArea, the private bool Player.m_underRoof and EnvMan. No scanning, no per-frame allocations.
    internal static class Cond
    {
        /// <summary>
        /// Only Evaluate writes this snapshot. Between evaluations effects see the last values, and
        /// before the first call every flag is false.
        /// </summary>
        internal static bool UnderRoof, Sheltered, Interior, InBase, Wet, Night, Dead;
        /// <summary>
        /// Health as a fraction from GetHealthPercentage. It starts at 1, so a read before the
        /// first evaluation sees full health.
        /// </summary>
        internal static float Hp = 1f;
        internal static Heightmap.Biome Biome;

        // Test overrides, never saved: -1 = no override, read the game; 0/1 = forced false/true.
        internal static int TestCombat = -1;

        /// <summary>
        /// Resolved once when the type loads. If the private field doesn't exist this is null, and
        /// UnderRoof stays false unless TestShelter forces it.
        /// </summary>
        static readonly FieldInfo s_underRoof = AccessTools.Field(typeof(Player), "m_underRoof");

        internal static void ClearTestOverrides()
        {
            // Sets every override back to reading the game, including the ID and list-source
            // overrides kept in Exclusion, so one call ends a test session.
            TestCombat = -1; TestInBase = -1; TestInterior = -1; TestShelter = -1; TestBiome = 0;
            Exclusion.TestLocalId = long.MinValue; Exclusion.TestIgnoreTweaks = false;
        }
        internal static int TestShelter = -1, TestInterior = -1, TestInBase = -1;
        internal static Heightmap.Biome TestBiome = 0; // 0 = no override

        internal static void Evaluate(Player p)
        {
            Dead = p.IsDead();
            bool under = false;
            // A reflection failure is logged once and counts as not under a roof.
            try { under = s_underRoof != null && (bool)s_underRoof.GetValue(p); } catch (Exception e) { VLog.Once("Ambience: m_underRoof", e); }
            // The shelter override drives both UnderRoof and Sheltered, so forcing shelter in a
            // test also forces the roof flag.
            UnderRoof = TestShelter >= 0 ? TestShelter == 1 : under;
            Sheltered = TestShelter >= 0 ? TestShelter == 1 : p.InShelter();
            Interior = TestInterior >= 0 ? TestInterior == 1 : p.InInterior();
            // The radius is zero, so the player's own position must lie inside a PlayerBase area.
            // Any area found (non-null) counts as being in a base.
            InBase = TestInBase >= 0 ? TestInBase == 1 : EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 0f) != null;
            // When there is no EnvMan instance, both weather flags read false and the static
            // helpers aren't called.
            Wet = EnvMan.instance != null && EnvMan.IsWet();
            Night = EnvMan.instance != null && EnvMan.IsNight();
            // A biome value of 0 is the no-override marker, so a test can't force the None biome.
            Biome = TestBiome != 0 ? TestBiome : p.GetCurrentBiome();
            Hp = p.GetHealthPercentage();
        }
    }

    /// <summary>
    /// Decides whether the local player may hear the effects. The reflected balance answers when it
    /// is readable; otherwise the config list decides.
    /// </summary>
    internal static class Exclusion
    {
        // ZalneNexTweaks is the authority when it's there - it reads the server's [immersion] exclude_players and
        // [seasons_look_only] players lists. Found by name, no reference. When it isn't there, the
        // player ID list in this mod's own config decides.
        internal const string DefaultList = "1723951585, -357758456";

        internal static ConfigEntry<string> CfgExclude; // the fallback only, used when ZalneNexTweaks isn't loaded

        internal static void Bind(ConfigFile cfg)
        {
            CfgExclude = cfg.Bind("Players", "ExcludePlayers", DefaultList,
                "Player IDs (comma-separated) whose own PC never plays these effects. Used only when ZalneNexTweaks is not loaded - " +
                "with it, the server's [immersion] exclude_players and [seasons_look_only] players decide.");
        }

        static string s_parsedFrom;

        /// <summary>
        /// Parses again only when the config string changes; otherwise it returns the same cached
        /// set. Commas, semicolons and spaces all separate entries, so "1, 2;3" gives three IDs.
        /// Entries that don't parse, and 0, get a warning on each re-parse and are left out.
        /// </summary>
        internal static System.Collections.Generic.HashSet<long> ConfigIds()
        {
            // Before Bind there is no entry, so the default list is used. A null value counts as
            // empty.
            string s = CfgExclude == null ? DefaultList : (CfgExclude.Value ?? "");
            if (s != s_parsedFrom)
            {
                s_parsedFrom = s;
                s_cfgIds.Clear();
                foreach (string part in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    long id;
                    if (long.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id) && id != 0L) s_cfgIds.Add(id); // 0 = a player with no id yet, never a valid entry
                    else VLog.Warn("ZalneNex Ambience: ExcludePlayers entry '" + part + "' is not a player ID - skipped.");
                }
            }
            return s_cfgIds;
        }

        static bool s_tried;
        static PropertyInfo s_current;
        static FieldInfo s_exclude, s_lookOnly, s_enabled;

        /// <summary>
        /// Scans the assemblies on the first call only. s_tried stays true afterwards, so a type
        /// loaded later is never seen and TweaksHow keeps the first outcome.
        /// </summary>
        static void Lookup()
        {
            if (s_tried) return;
            s_tried = true;
            try
            {
                Type b = null;
                // Takes the first assembly that defines the type.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                { b = a.GetType("ZalneNexBalance.Balance", false); if (b != null) break; }
                if (b == null)
                {
                    TweaksHow = "ZalneNexTweaks not loaded";
                    return;
                }
                s_current = b.GetProperty("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                s_exclude = IdSet(b, "ImmersionExcludePlayers");
                s_lookOnly = IdSet(b, "SeasonsLookOnlyPlayers");
                s_enabled = b.GetField("ImmersionEnabled", BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                // A field of any other type is dropped, and the enabled check is then skipped.
                if (s_enabled != null && s_enabled.FieldType != typeof(bool)) s_enabled = null;
                // Needs the static Current property and at least one readable list. Otherwise
                // s_current is cleared, TweaksActive reports false and the config list decides.
                if (s_current == null || (s_exclude == null && s_lookOnly == null))
                {
                    s_current = null;
                    TweaksHow = "ZalneNexTweaks loaded but no player list readable";
                }
                else
                    TweaksHow = "ZalneNexTweaks balance (" + (s_exclude != null ? "ImmersionExcludePlayers" : "")
                        + (s_exclude != null && s_lookOnly != null ? " + " : "") + (s_lookOnly != null ? "SeasonsLookOnlyPlayers" : "")
                        + (s_enabled != null ? ", ImmersionEnabled" : "") + ")";
            }
            catch (Exception e) { s_current = null; TweaksHow = "ZalneNexTweaks lookup failed: " + e.Message; }
            // Reached only when the type was found or the lookup threw. The not-loaded path
            // returns before this line, so it logs nothing.
            VLog.Info("ZalneNex Ambience: excluded players come from " + (s_current != null ? TweaksHow : "this mod's config (" + TweaksHow + ")") + ".");
        }

        // A real HashSet<long> instance field, readable directly. Any other shape gives null.
        static FieldInfo IdSet(Type b, string name)
        {
            FieldInfo f = b.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            return (f != null && f.FieldType == typeof(System.Collections.Generic.HashSet<long>)) ? f : null;
        }

        // True when ZalneNexTweaks' balance is readable and not ignored for testing.
        internal static bool TweaksActive { get { Lookup(); return s_current != null && !TestIgnoreTweaks; } }

        // Test-only, never saved: when set, the config list decides even while ZalneNexTweaks is loaded.
        internal static bool TestIgnoreTweaks;

        /// <summary>
        /// Returns true when the balance gave an answer, with excluded holding that answer. The
        /// checks run in order: disabled switch, then exclude list, then look-only list. False
        /// means "ask the config list", which happens when the balance is inactive, when Current is
        /// null, or when a read throws. A throw also clears s_current, and since Lookup never runs
        /// again, the config list decides for the rest of the session.
        /// </summary>
        static bool FromTweaks(long id, out bool excluded, out string why)
        {
            excluded = false; why = null;
            if (!TweaksActive) return false;
            try
            {
                object o = s_current.GetValue(null, null);
                if (o == null) return false;
                // With ImmersionEnabled false, every player is excluded before either list is
                // looked at.
                if (s_enabled != null && !(bool)s_enabled.GetValue(o)) { excluded = true; why = "the server's [immersion] enabled = false"; return true; }
                var eu = s_exclude != null ? s_exclude.GetValue(o) as System.Collections.Generic.HashSet<long> : null;
                var lo = s_lookOnly != null ? s_lookOnly.GetValue(o) as System.Collections.Generic.HashSet<long> : null;
                if (eu != null && eu.Contains(id)) { excluded = true; why = "player " + id + " is in ZalneNexTweaks' [immersion] exclude_players"; return true; }
                if (lo != null && lo.Contains(id)) { excluded = true; why = "player " + id + " is a [seasons_look_only] player"; return true; }
                why = "player " + id + ", not excluded by ZalneNexTweaks' balance";
                return true;
            }
            catch (Exception e) { VLog.Once("Ambience: ZalneNexTweaks balance read (using the config list from now on)", e); s_current = null; return false; }
        }

        /// <summary>
        /// Checks the ID first, then the balance, then the config list. An ID of 0 always
        /// disallows. Example: with TestLocalId 5, 5 in the config list and no readable balance,
        /// the result is false with the config reason.
        /// </summary>
        internal static bool LocalAllowed(Player p, out string why)
        {
            // TestLocalId replaces the real ID only when a player object exists.
            long id = p == null ? 0L : (TestLocalId != long.MinValue ? TestLocalId : p.GetPlayerID());
            if (id == 0L) { why = "player ID not known yet"; return false; }
            bool excluded;
            if (FromTweaks(id, out excluded, out why)) return !excluded;
            if (ConfigIds().Contains(id)) { why = "player " + id + " is in ExcludePlayers (config)"; return false; }
            why = "player " + id + ", not in ExcludePlayers (config)";
            return true;
        }

        // The ids ZalneNexTweaks lists (exclude + look-only).
        // null when the helper isn't loaded (and the list is then our own ExcludePlayers).
        internal static System.Collections.Generic.HashSet<long> TweaksIds()
        {
            // Builds a new set on each call as the union of both lists. Returns null when the
            // balance is inactive, Current is null or a read throws. Unlike FromTweaks, a throw
            // here doesn't switch the list source.
            if (!TweaksActive) return null;
            try
            {
                object o = s_current.GetValue(null, null);
                if (o == null) return null;
                var set = new System.Collections.Generic.HashSet<long>();
                var eu = s_exclude != null ? s_exclude.GetValue(o) as System.Collections.Generic.HashSet<long> : null;
                var lo = s_lookOnly != null ? s_lookOnly.GetValue(o) as System.Collections.Generic.HashSet<long> : null;
                if (eu != null) set.UnionWith(eu);
                if (lo != null) set.UnionWith(lo);
                return set;
            }
            catch (Exception) { return null; }
        }

        // Test-only: overrides Player.GetPlayerID() in LocalAllowed. long.MinValue = off.
        static readonly System.Collections.Generic.HashSet<long> s_cfgIds = new System.Collections.Generic.HashSet<long>();
        /// <summary>
        /// long.MinValue is the off marker because 0 already means an unknown ID.
        /// </summary>
        internal static long TestLocalId = long.MinValue;
        internal static string TweaksHow = "not looked up yet";
    }
}

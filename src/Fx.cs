using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace DorroZo
{
    /// <summary>
    /// Shared plumbing: one GameObject started lazily, one AudioSource per effect, and a search of the
    /// game's prefabs for the sounds the effects ask for. Nothing here runs unless an effect asks for it.
    /// </summary>
    internal static class Fx
    {
        /// <summary>
        /// Caps how many prefab roots the live scan walks per frame, so a full pass spreads over
        /// several frames instead of stalling one.
        /// </summary>
        private const int ScanPerFrame = 150;

        private static GameObject s_host;
        private static AmbienceHost s_gui;

        private static AudioMixerGroup s_sfxGroup;
        private static bool s_sfxGroupTried;

        private static int s_scanIndex;
        private static bool s_scanning = false;
        /// <summary>
        /// Each missing or clipless prefab name is warned about at most once per session.
        /// </summary>
        private static readonly HashSet<string> s_missingWarned = new HashSet<string>();
        private static readonly List<AudioClip> s_clipTmp = new List<AudioClip>();

        /// <summary>
        /// Ordinal comparison: prefab names are matched exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_found = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_wanted = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<Transform> s_tmp = new List<Transform>();

        /// <summary>True while the debug window is showing.</summary>
        internal static bool GuiOn => s_gui != null && s_gui.enabled;

        /// <summary>
        /// Created on first use and kept across scene loads; the debug window component starts
        /// disabled.
        /// </summary>
        internal static GameObject Host()
        {
            if (s_host == null)
            {
                s_host = new GameObject("DorroZo");
                UnityEngine.Object.DontDestroyOnLoad(s_host);
                s_gui = s_host.AddComponent<AmbienceHost>();
                s_gui.enabled = false;
            }
            return s_host;
        }

        internal static void SetGui(bool on)
        {
            // Turning the window off never creates the host; turning it on does.
            if (s_gui == null) { if (!on) return; Host(); }
            if (s_gui.enabled != on) s_gui.enabled = on;
        }

        /// <summary>
        /// A child AudioSource for one effect, silent and stopped until the effect sets it up.
        /// spatialBlend 0 = 2D, 1 = 3D.
        /// </summary>
        internal static AudioSource NewSource(string name, bool loop, float spatial)
        {
            GameObject host = Host();
            var go = new GameObject(name);
            go.transform.SetParent(host.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            src.spatialBlend = spatial;
            // No Doppler pitch shift.
            src.dopplerLevel = 0f;
            src.volume = 0f;
            return src;
        }

        /// <summary>
        /// The mixer group real sounds play into, borrowed from a loaded prefab. Looked for once, as soon as
        /// ZNetScene exists.
        /// </summary>
        internal static AudioMixerGroup SfxGroup()
        {
            // The search happens only once; if every probe misses, null is returned from then on
            // and sources keep the default output.
            if (s_sfxGroup != null || s_sfxGroupTried || ZNetScene.instance == null) return s_sfxGroup;
            s_sfxGroupTried = true;
            string[] probes = { "sfx_wolf_haul", "sfx_troll_idle", "sfx_greydwarf_idle", "sfx_MeadBurp" };
            foreach (string probe in probes)
            {
                GameObject p = ZNetScene.instance.GetPrefab(probe);
                var s = p != null ? p.GetComponentInChildren<AudioSource>(true) : null;
                if (s != null && s.outputAudioMixerGroup != null) { s_sfxGroup = s.outputAudioMixerGroup; break; }
            }
            return s_sfxGroup;
        }

        /// <summary>
        /// A playable clip from a prefab name: vanilla SFX use one or more ZSFX components, which hold the
        /// random clip list, otherwise a prefab can carry a plain AudioSource clip.
        /// </summary>
        internal static AudioClip ClipOf(string prefab)
        {
            GameObject go = Find(prefab);
            // While a scan is still running a miss is not final, so it is not warned about yet.
            if (go == null) { if (!s_scanning && s_missingWarned.Add(prefab)) VLog.Warn($"ZalneNex Ambience: sound prefab '{prefab}' not found anywhere - skipped."); return null; }
            // Union of the clip lists of every ZSFX in the prefab and its children.
            s_clipTmp.Clear();
            foreach (ZSFX z in go.GetComponentsInChildren<ZSFX>(true))
            {
                if (z.m_audioClips != null)
                {
                    foreach (AudioClip c in z.m_audioClips) if (c != null) s_clipTmp.Add(c);
                }
            }
            // Falls back to plain AudioSource clips only when no ZSFX supplied any.
            if (s_clipTmp.Count == 0)
            {
                foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
                    if (a.clip != null) s_clipTmp.Add(a.clip);
            }
            if (s_clipTmp.Count == 0)
            {
                if (s_missingWarned.Add(prefab)) VLog.Warn($"ZalneNex Ambience: sound prefab '{prefab}' has no clip (no ZSFX clip list, no AudioSource clip) - skipped.");
                return null;
            }
            // A different random clip each call, so repeated plays of one prefab vary.
            return s_clipTmp[UnityEngine.Random.Range(0, s_clipTmp.Count)];
        }

        /// <summary>True while the prefab children are still being walked, so a miss may still turn up.</summary>
        internal static bool Scanning => s_scanning;

        /// <summary>
        /// The prefab for a sound by name: ZNetScene first, then what the searches have already found, then —
        /// only for a name not asked for before — the status effects, and if that fails a walk over the
        /// children of every prefab is started (see UpdateLive).
        /// </summary>
        internal static GameObject Find(string name)
        {
            ZNetScene zn = ZNetScene.instance;
            if (zn == null) return null;
            GameObject go = zn.GetPrefab(name);
            if (go != null) return go;
            if (s_found.TryGetValue(name, out go) && go != null) return go;
            // The costly searches run only the first time a name is asked for; later misses return
            // null at once until the scan turns the name up.
            if (s_wanted.Add(name))
            {
                ScanStatusEffects();
                if (s_found.TryGetValue(name, out go) && go != null) return go;
                // Restarts the scan from the first prefab, so a name asked for mid-scan is also
                // checked against prefabs already walked.
                s_scanIndex = 0;
                s_scanning = true;
            }
            return null;
        }

        /// <summary>
        /// Walk every status effect's start and stop effect lists for prefabs this plugin has asked for.
        /// </summary>
        private static void ScanStatusEffects()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null) return;
            foreach (StatusEffect se in db.m_StatusEffects)
            {
                if (se == null) continue;
                Note(se.m_startEffects, $"status effect {se.name} (start)");
                Note(se.m_stopEffects,  $"status effect {se.name} (stop)");
            }
        }

        private static void Note(EffectList list, string where)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            foreach (var v in list.m_effectPrefabs)
            {
                if (v == null || v.m_prefab == null || !s_wanted.Contains(v.m_prefab.name)) continue;
                // The first prefab found under a name is kept; later matches with the same name
                // are ignored.
                if (s_found.ContainsKey(v.m_prefab.name)) continue;
                s_found[v.m_prefab.name] = v.m_prefab;
                VLog.Info($"ZalneNex Ambience: sound '{v.m_prefab.name}' found in {where}.");
            }
        }

        /// <summary>
        /// Walk the children of ZNetScene's prefabs, ScanPerFrame prefabs per frame, for wanted names. After a
        /// full pass the scan ends and every name still missing is warned about once.
        /// </summary>
        internal static void UpdateLive()
        {
            if (!s_scanning) return;
            ZNetScene zn = ZNetScene.instance;
            if (zn == null || zn.m_prefabs == null) return;
            // Example: with 1,000 prefabs a full pass takes 7 frames (6 of 150 and one of 100).
            int end = Mathf.Min(zn.m_prefabs.Count, s_scanIndex + ScanPerFrame);
            for (; s_scanIndex < end; s_scanIndex++)
            {
                GameObject root = zn.m_prefabs[s_scanIndex];
                if (root == null) continue;
                s_tmp.Clear();
                root.GetComponentsInChildren(true, s_tmp);
                for (int i = 0; i < s_tmp.Count; i++)
                {
                    string n = s_tmp[i].name;
                    // The root itself is skipped, since a root with a wanted name would already
                    // have come back from GetPrefab.
                    if (s_tmp[i] == root.transform || !s_wanted.Contains(n) || s_found.ContainsKey(n)) continue;
                    s_found[n] = s_tmp[i].gameObject;
                    VLog.Info($"ZalneNex Ambience: sound '{n}' found as a child of the prefab '{root.name}'.");
                }
            }
            if (s_scanIndex >= zn.m_prefabs.Count)
            {
                s_scanning = false;
                foreach (string name in s_wanted)
                    if (!s_found.ContainsKey(name) && zn.GetPrefab(name) == null && s_missingWarned.Add(name))
                        VLog.Warn($"ZalneNex Ambience: sound '{name}' not found anywhere (ZNetScene, status effects, prefab children) - skipped.");
            }
        }
    }
}

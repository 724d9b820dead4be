using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using DorroZo;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The game, loaded once per test run as in the game: the host's world with both other mods' stand-ins,
    // run on one thread, which the mod takes as its main thread. The console is kept to read the log.
    internal static class Game
    {
        static readonly BlockingCollection<Action> s_work = new BlockingCollection<Action>();
        static readonly StringWriter s_log = new StringWriter();
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "dorrozo-tests-" + Environment.ProcessId);
        internal static World World;

        static Game()
        {
            Console.SetOut(TextWriter.Synchronized(s_log));
            // Only locals inside: the thread must not wait for this type's initializer.
            BlockingCollection<Action> work = s_work;
            string folder = Folder;
            new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
            World world = null;
            Run(() => world = new World(folder, true, true, false));
            World = world;
        }

        internal static string Log { get { lock (s_log) return s_log.ToString(); } }

        /// <summary>Runs on the game's thread and hands back what it threw.</summary>
        internal static void Run(Action action)
        {
            Exception error = null;
            using var done = new ManualResetEventSlim();
            s_work.Add(() => { try { action(); } catch (Exception e) { error = e; } done.Set(); });
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal static void Do(params string[] lines) { foreach (string l in lines) World.Do(l); }

        /// <summary>Back to a day in the open with every setting at its default, everything faded out.</summary>
        internal static void Fresh()
        {
            if (World.Player == null || World.Camera == null) { World.Leave(); World.Join(); }
            ZalneNexBalance.Balance.Current = null;
            Effects.CfgAll.Value = true;
            foreach (Effect e in Effects.All) e.Enabled.Value = true;
            Exclusion.CfgExclude.Value = Exclusion.DefaultList;
            Do("weather Clear", "time 0.5", "health 100", "roof off", "shelter off", "interior off", "base off",
                "biome Meadows", "creature none", "raid off", "id 12345", "wait 3");
        }

        internal static AudioSource Loop(string field)
        {
            return (AudioSource)typeof(AudioMan).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(World.Audio);
        }

        internal static AudioSource Source(string name) { return System.Linq.Enumerable.First(AudioSource.All, s => s.name == name); }

        internal static AudioListener Listener { get { return World.Camera.GetComponent<AudioListener>(); } }

        internal static float Target { get { return (float)typeof(AudioMan).GetField("m_ambientVol", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(World.Audio); } }

        internal static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}

// Stand-in for the Unity engine's player loop, the stand-in's own driver: the host calls Engine.Step for
// each frame. One frame, as Unity runs it: time advances; Start before a behaviour's first Update;
// Update; coroutines resume; LateUpdate; OnGUI with a Repaint event; playing sources advance and a
// non-looping one stops when its clip has played out; objects destroyed this frame go, with OnDestroy.
// Messages are private methods found by name, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>The stand-in's: what OnGUI drew in the last frame.</summary>
        public sealed class Drawing
        {
            public Rect Rect;
            public Texture Texture;
            public Color Color;
        }

        public static readonly List<Drawing> Drawn = new List<Drawing>();

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<Object> s_doomed = new List<Object>();
        static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
        static int s_frame;

        internal static void Added(Component c)
        {
            // Awake runs at once as in Unity, but this stub never sends OnEnable, nor OnDisable
            // before OnDestroy, both of which Unity does.
            if (c is MonoBehaviour mb) { s_behaviours.Add(mb); Send(mb, "Awake"); }
            if (c is AudioSource src) AudioSource.s_all.Add(src);
        }

        public static void Step(float dt)
        {
            s_frame++;
            Time.Advance(dt);
            foreach (MonoBehaviour mb in Live())
            {
                if (!mb.m_started) { mb.m_started = true; Send(mb, "Start"); }
                if (!mb.m_destroyed) Send(mb, "Update");
            }
            foreach (Coroutine r in s_routines.ToArray())
                if (r.m_frame != s_frame && Time.s_real >= r.m_until) Resume(r);
            foreach (MonoBehaviour mb in Live()) Send(mb, "LateUpdate");
            Drawn.Clear();
            // Unity sends OnGUI more than once a frame, with a Layout event before Repaint; this
            // stub sends Repaint only.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour mb in Live()) Send(mb, "OnGUI");
            Event.current = null;
            foreach (AudioSource src in AudioSource.s_all.ToArray()) src.Advance(dt);
            Flush();
        }

        static List<MonoBehaviour> Live()
        {
            return s_behaviours.FindAll(mb => !mb.m_destroyed && mb.enabled);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Coroutine { m_owner = owner, m_routine = routine };
            s_routines.Add(r);
            Resume(r);
            return r;
        }

        static void Resume(Coroutine r)
        {
            r.m_frame = s_frame;
            bool more;
            try { more = !r.m_owner.m_destroyed && r.m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { s_routines.Remove(r); return; }
            // Only WaitForSecondsRealtime delays here; any other yielded value, a Coroutine
            // included, resumes the next frame, whereas Unity waits for a yielded Coroutine to
            // finish.
            var wait = r.m_routine.Current as WaitForSecondsRealtime;
            r.m_until = wait != null ? Time.s_real + wait.m_seconds : 0d;
        }

        internal static void Doom(Object obj) { if (!s_doomed.Contains(obj)) s_doomed.Add(obj); }

        static void Flush()
        {
            while (s_doomed.Count > 0)
            {
                Object o = s_doomed[0];
                s_doomed.RemoveAt(0);
                if (o.m_destroyed) continue;
                if (o is GameObject go) Gone(go); else if (o is Transform t) Gone(t.gameObject); else Gone((Component)o);
            }
        }

        static void Gone(GameObject go)
        {
            foreach (Transform child in go.transform.m_children.ToArray()) Gone(child.gameObject);
            go.transform.SetParent(null, true);
            foreach (Component c in go.m_components.ToArray()) Gone(c);
            go.m_destroyed = true;
        }

        static void Gone(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb) { Send(mb, "OnDestroy"); s_behaviours.Remove(mb); }
            if (c is AudioSource src) { src.Stop(); AudioSource.s_all.Remove(src); }
            c.m_destroyed = true;
            c.gameObject.m_components.Remove(c);
        }

        static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            string key = type.FullName + "." + message;
            if (!s_messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Time
    {
        internal static double s_real;
        static float s_dt;

        /// <summary>
        /// This stub has no time scale, so time always equals unscaledTime; in Unity time follows
        /// Time.timeScale.
        /// </summary>
        public static float time { get { return (float)s_real; } }
        public static float unscaledTime { get { return (float)s_real; } }
        public static float realtimeSinceStartup { get { return (float)s_real; } }
        public static float unscaledDeltaTime { get { return s_dt; } }

        internal static void Advance(float dt) { s_dt = dt; s_real += dt; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        internal static void LogException(Exception e) { Console.WriteLine("Exception: " + e); }
    }

    public static class Random
    {
        static readonly System.Random s_rng = new System.Random();

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float min, float max) { return min + (float)s_rng.NextDouble() * (max - min); }

        /// <summary>An int in [min, max), max left out.</summary>
        public static int Range(int min, int max) { return max > min ? s_rng.Next(min, max) : min; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Exp(float f) { return (float)Math.Exp(f); }
        public static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float InverseLerp(float a, float b, float v) { return a != b ? Clamp01((v - a) / (b - a)) : 0f; }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }
}

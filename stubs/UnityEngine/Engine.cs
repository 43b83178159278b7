// Stand-in for the Unity engine's player loop (UnityEngine): Engine.Step plays one frame, calling
// each active MonoBehaviour's messages by name through reflection, private ones too, as the engine
// does. Time, Application, Debug, Random and Gizmos are here too, printing to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Empties the scene and rewinds time to edit mode.</summary>
        public static void Reset()
        {
            s_objects.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            Application.isPlaying = false;
        }

        /// <summary>
        /// One frame: Awake and Start once each, then FixedUpdate, Update with FVRUpdate, the
        /// coroutines that are due, and LateUpdate. Objects made during the frame join the next one.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Application.isPlaying = true;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            MonoBehaviour[] behaviours = s_objects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<MonoBehaviour>().ToArray();

            ForEachLive(behaviours, b => { if (!b.m_awoken) { b.m_awoken = true; Call(b, "Awake", null); } });
            ForEachLive(behaviours, b => { if (!b.m_started) { b.m_started = true; Call(b, "Start", null); } });
            ForEachLive(behaviours, b => Call(b, "FixedUpdate", null));
            ForEachLive(behaviours, b => { Call(b, "Update", null); Call(b, "FVRUpdate", null); });
            ForEachLive(behaviours, b =>
            {
                foreach (MonoBehaviour.Routine r in b.m_routines.ToArray())
                {
                    if (b.m_routines.Contains(r) && Time.frameCount > r.YieldFrame && Time.time >= r.ResumeAt) b.Advance(r);
                }
            });
            ForEachLive(behaviours, b => Call(b, "LateUpdate", null));
        }

        private static void ForEachLive(MonoBehaviour[] behaviours, Action<MonoBehaviour> message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.m_destroyed && b.gameObject.activeInHierarchy) message(b);
            }
        }

        /// <summary>Calls the nearest declared method of that name taking no argument or one.</summary>
        internal static object Call(MonoBehaviour target, string methodName, object argument)
        {
            MethodInfo method = Find(target.GetType(), methodName, argument == null ? 0 : 1);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, argument == null ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static MethodInfo Find(Type type, string name, int parameterCount)
        {
            if (s_methods.TryGetValue((type, name, parameterCount), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
            }
            return s_methods[(type, name, parameterCount)] = found;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>False in edit mode, until the first frame is stepped.</summary>
        public static bool isPlaying { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>Each draw prints one line instead of drawing.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawWireSphere(Vector3 center, float radius) =>
            Console.WriteLine("Gizmos.DrawWireSphere {0} r={1:F3} {2}", center, radius, color);
        public static void DrawRay(Vector3 from, Vector3 direction) =>
            Console.WriteLine("Gizmos.DrawRay {0} dir={1} {2}", from, direction, color);
        public static void DrawLine(Vector3 from, Vector3 to) =>
            Console.WriteLine("Gizmos.DrawLine {0} to {1} {2}", from, to, color);
    }
}

// Stand-in for the Unity player's frame loop (Player, a class of the stand-in's own), with Time,
// Application, Screen and Debug on its clock and console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static int frame;
        private static readonly FrameContext context = new FrameContext();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Makes this thread the main thread: async continuations posted here run in the next frame.
        /// </summary>
        public static void InstallContext()
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            frame++;
            Time.time += dt;
            Time.deltaTime = dt;
            var continuations = context.Take();
            var live = behaviours.OfType<MonoBehaviour>().ToArray();
            foreach (var b in live)
            {
                if (!b.started && !b.destroyed && b.enabled)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (var b in live)
            {
                if (b.started && !b.destroyed && b.enabled) Call(b, "Update");
            }
            foreach (var (callback, state) in continuations)
            {
                Guard(() => callback(state));
            }
            foreach (var c in coroutines.ToArray())
            {
                if (c.owner.destroyed) c.done = true;
                else if (c.Ready) c.Advance();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var b in behaviours.OfType<MonoBehaviour>().ToArray())
            {
                if (b.started && !b.destroyed && b.enabled) Call(b, "LateUpdate");
            }
            foreach (var source in behaviours.OfType<AudioSource>().ToArray()) source.Tick(dt);
            Mouse.current.EndFrame();
            Keyboard.current.anyKey.EndFrame();
            while (pendingDestroys.Count > 0)
            {
                var batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        /// <summary>
        /// Calls every [RuntimeInitializeOnLoadMethod], then runs frames on the wall clock until
        /// Application.Quit().
        /// </summary>
        public static void Run()
        {
            InstallContext();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == "UnityEngine")) continue;
                foreach (var type in assembly.GetTypes())
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) Guard(() => method.Invoke(null, null));
                    }
                }
            }
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!Application.quitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
                // A targetFrameRate of -1 or 0 caps the loop at 60 frames a second here; in Unity
                // on desktop, -1 means frames are not capped at all (vSync aside).
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = last + 1.0 / fps - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>Destroys every object and sets the clock, screen and devices back to their start.</summary>
        public static void Reset()
        {
            foreach (var go in gameObjects.ToArray()) DestroyNow(go);
            pendingDestroys.Clear();
            coroutines.Clear();
            context.Take();
            frame = 0;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Application.quitRequested = false;
            Application.targetFrameRate = -1;
            Screen.SetResolution(1920, 1080, false);
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                gameObjects.Remove(go);
            }
            else if (o is Component c)
            {
                // Only OnDestroy is called here; Unity calls OnDisable on an enabled behaviour
                // before its OnDestroy.
                if (c is MonoBehaviour b) Call(b, "OnDestroy");
                c.gameObject.components.Remove(c);
                if (c is Behaviour behaviour) behaviours.Remove(behaviour);
            }
            o.destroyed = true;
        }

        /// <summary>Keeps the behaviours in [DefaultExecutionOrder] order (lower first), in creation order among equals.</summary>
        internal static void Add(Behaviour behaviour)
        {
            int order = ExecutionOrder(behaviour);
            behaviours.Insert(behaviours.FindLastIndex(b => ExecutionOrder(b) <= order) + 1, behaviour);
        }

        private static int ExecutionOrder(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        /// <summary>Calls a message method (private too) if the behaviour's class has one.</summary>
        internal static void Call(MonoBehaviour target, string name)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                methods[key] = method;
            }
            if (method != null) Guard(() => method.Invoke(target, null));
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException { InnerException: not null } ? e.InnerException : e);
            }
        }

        private sealed class FrameContext : SynchronizationContext
        {
            private readonly List<(SendOrPostCallback, object)> queue = new List<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (queue) queue.Add((d, state));
            }

            public override SynchronizationContext CreateCopy() => this;

            internal (SendOrPostCallback, object)[] Take()
            {
                lock (queue)
                {
                    var taken = queue.ToArray();
                    queue.Clear();
                    return taken;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Here this is the summed frame time, which stands still during a frame and follows the dt
        /// passed to Step; Unity's realtimeSinceStartup is real time and keeps advancing even
        /// within a frame.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public static class Application
    {
        internal static bool quitRequested;

        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Always false in this stub; in Unity it is true when the game runs inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        /// <summary>
        /// The folder is taken from the process's working directory; Unity puts StreamingAssets
        /// under the project's Assets folder in the Editor and under the player's data folder in a
        /// build.
        /// </summary>
        public static string streamingAssetsPath => Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whatever the display is and whatever SetResolution sets;
        /// Unity reports the display's actual mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// The fullscreen argument is ignored and the new size shows at once; Unity also switches
        /// the fullscreen mode and applies the change only once the current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}

/*
 * Gives each derived test a freshly built player scene joined to a local shell server over a real
 * socket, with console output captured and a temporary folder as the current directory. The
 * constructor resets the player, starts the server, builds the scene and waits for a ready
 * message. Dispose resets the player, disposes the server, restores the console and deletes the
 * folder. Frames never run on their own: Tick, Step and Until drive Player.Step on the test
 * thread, and Until sleeps between frames so socket traffic can arrive. Send and Load pair the
 * server with Until, so a test continues only once a command has been received or an
 * avatar_dropped message follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DigitalHuman.Network;
using ElectronShell;
using UniVRM10;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalHuman.Tests
{
    /// <summary>
    /// Builds the player's scene in a fresh folder, with the shell stand-in on localhost:9001, and
    /// tears both down after the test. Messages cross the real socket; frames are stepped here.
    /// </summary>
    public abstract class PlayerTest : IDisposable
    {
        /// <summary>
        /// One frame at 60 frames per second, the default step for Step and for Load's wait.
        /// </summary>
        protected const float Frame = 1f / 60f;
        protected readonly ShellServer shell = new ShellServer();
        /// <summary>
        /// Collects everything written to the console during the test; Logged searches it.
        /// </summary>
        protected readonly StringWriter log = new StringWriter();
        protected readonly string folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The console writer in place before the test, put back in Dispose.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Counts messages the scene's WebSocketClient has received; Send waits for it to grow.
        /// </summary>
        private int routed;

        protected PlayerTest(bool shellUp = true)
        {
            Directory.SetCurrentDirectory(folder);
            // Redirected before the scene is built so its output lands in log; the synchronized
            // wrapper serializes writes from any thread.
            Console.SetOut(TextWriter.Synchronized(log));
            Player.Reset();
            // With shellUp false the server is never started and no ready message is awaited.
            if (shellUp) shell.Start();
            DigitalHuman.Start.Scene.Build();
            // Hooked after the scene is built, so it counts only messages that arrive from here
            // on.
            Find<WebSocketClient>().OnMessageReceived += _ => routed++;
            // Steps with the clock standing until the shell has received a ready message.
            if (shellUp) Until(() => Sent("ready"));
        }

        public void Dispose()
        {
            Player.Reset();
            shell.Dispose();
            Console.SetOut(console);
            // Leaves the folder before deleting it, so it is no longer the current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
        /// <summary>
        /// Reads a non-public instance field by name; only fields declared on the runtime type
        /// itself are found, not private ones of its base classes.
        /// </summary>
        protected static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        protected static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>One frame of dt on this thread, as the player's main thread.</summary>
        protected static void Tick(float dt)
        {
            // The context is installed on every tick, so frames work from whichever thread calls
            // this.
            Player.InstallContext();
            Player.Step(dt);
        }

        /// <summary>Steps fixed frames for the given simulated time.</summary>
        protected static void Step(float seconds, float dt = Frame)
        {
            // The frame count is seconds/dt rounded: 0.2 s at 1/60 gives 12 frames, and 0.5 s at
            // 0.1 gives 5.
            for (int i = 0; i < Math.Round(seconds / dt); i++) Tick(dt);
        }

        /// <summary>Steps frames of dt (0: the clock stands) until done, within 10 s of wall time.</summary>
        protected static void Until(Func<bool> done, float dt = 0f)
        {
            var clock = Stopwatch.StartNew();
            // done is checked before any frame, so a condition that is already true costs no
            // frame.
            while (!done())
            {
                // A wall-clock limit, separate from simulated time, which stands still at dt 0.
                Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
                Tick(dt);
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Matches the raw text "type":"x" with no spaces, so it depends on messages being
        /// serialized compactly.
        /// </summary>
        protected int Count(string type) => shell.Received.Count(m => m.Contains($"\"type\":\"{type}\""));
        protected bool Sent(string type) => Count(type) > 0;
        /// <summary>
        /// Last throws if no such message has been received.
        /// </summary>
        protected string Last(string type) => shell.Received.Last(m => m.Contains($"\"type\":\"{type}\""));
        protected bool Logged(string text) => log.ToString().Contains(text);

        /// <summary>Sends a command from the shell and steps (clock standing) until it is routed.</summary>
        protected void Send(string type, string payload = "{}")
        {
            int before = routed;
            // payload is pasted in unquoted, so it must already be a JSON value such as an object.
            shell.SendText($"{{\"type\":\"{type}\",\"payload\":{payload}}}");
            Until(() => routed > before);
        }

        protected string Write(string path, byte[] bytes)
        {
            // Relative to the test folder; missing directories are created first.
            path = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>Loads a VRM through load_avatar and waits for the drop that follows a load.</summary>
        protected void Load()
        {
            // Counted beforehand, so an earlier drop does not satisfy the wait.
            int dropped = Count("avatar_dropped");
            Write("StreamingAssets/Models/a.vrm", TestFiles.Vrm());
            Send("load_avatar", """{"vrm_path":"a.vrm"}""");
            // Here the clock runs at Frame, unlike Send's standing clock.
            Until(() => Count("avatar_dropped") > dropped, Frame);
        }

        protected static Vrm10Instance Model => Find<Vrm10Instance>();
        protected static Transform Bone(HumanBodyBones bone) => Model.GetComponent<Animator>().GetBoneTransform(bone);
        protected static float Weight(ExpressionKey key) => Model.Runtime.Expression.GetWeight(key);
        protected static Camera Cam => Camera.main;
        protected static Vector3 OnScreen(Vector3 world) => Cam.WorldToScreenPoint(world);

        /// <summary>
        /// The largest of the five vowel weights, so any open mouth shape counts.
        /// </summary>
        protected static float Mouth() =>
            new[] { ExpressionKey.Aa, ExpressionKey.Ih, ExpressionKey.Ou, ExpressionKey.Ee, ExpressionKey.Oh }.Max(Weight);

        protected static void Near(float expected, float actual, float tolerance) =>
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected} ± {tolerance}, got {actual}");

        protected static void Near(Vector3 expected, Vector3 actual, float tolerance) =>
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected} ± {tolerance}, got {actual}");
    }
}

/*
 * Covers the shell connection and the start-up window setup: the ready and pong messages, a
 * proactive greeting after long user idleness, window and camera state and the topmost and visible
 * commands, and reconnect timing while no shell is listening. ParentWatcherTests stands apart and
 * launches the player assembly as its own dotnet process to watch it exit.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using DigitalHuman.Interaction;
using Kirurobo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Xunit;

namespace DigitalHuman.Tests
{
    public class ConnectionTests : PlayerTest
    {
        [Fact]
        public void ReadyOnConnectAndPingAnsweredWithPong()
        {
            // ready carries version 1.0 as soon as the test begins, and a raw ping is answered
            // with a pong whose payload is empty.
            Assert.Contains("\"payload\":{\"version\":\"1.0\"}", Last("ready"));
            shell.SendText("""{"type":"ping"}""");
            Until(() => Sent("pong"));
            Assert.Contains("\"payload\":{}", Last("pong"));
            Assert.True(Logged("[AppBootstrap] All systems initialized"));
            // Connecting again while connected must close the old socket, logging Disconnected,
            // and bring exactly one more ready; the following 5 s of game time must bring no third
            // one.
            Find<DigitalHuman.Network.WebSocketClient>().Connect("ws://localhost:9001");
            Until(() => Count("ready") == 2 && Logged("[WS] Disconnected"));
            float end = Time.time + 5f;
            Until(() => Count("ready") > 2 || Time.time > end, Frame);
            Assert.Equal(2, Count("ready"));
        }

        [Fact]
        public void ProactiveGreetingAfterIdleTimeNotMoreOftenThanTheGap()
        {
            // The mouse move after 200 s resets the idle clock, so there is no greeting 299 s
            // after it and one by 301 s; the next 400 s must add none.
            Step(200f, 0.5f);
            Mouse.current.MoveTo(new Vector2(5f, 5f));
            Step(299f, 0.5f);
            Assert.False(Sent("proactive_greeting"));
            Step(2f, 0.5f);
            Until(() => Sent("proactive_greeting"));
            Step(400f, 0.5f);
            Assert.Equal(1, Count("proactive_greeting"));
        }

        [Fact]
        public void WindowAndCameraSetUpAtStartThenTopmostAndVisible()
        {
            // The window and camera are already set up when the test starts; the window is moved
            // to 0, 0 only after 0.6 s.
            var window = Find<UniWindowController>();
            Assert.True(window.isTransparent && window.isTopmost);
            Assert.Equal(CameraClearFlags.SolidColor, Cam.clearFlags);
            Assert.Equal(0f, Cam.backgroundColor.a);
            Assert.Equal(30f, Cam.fieldOfView);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.NotNull(Find<EventSystem>().GetComponent<InputSystemUIInputModule>());
            Assert.NotNull(Cam.GetComponent<PhysicsRaycaster>());
            Step(0.6f);
            Assert.True(Logged("[WindowSetup] Set position to (0, 0)"));

            // set_visible false parks the window at -9999, -9999; set_visible true brings it back
            // to 0, 0 and turns transparency and topmost on again, although both were switched off
            // just before.
            Send("set_topmost", """{"topmost":false}""");
            Assert.False(window.isTopmost);
            Send("set_visible", """{"visible":false}""");
            Assert.Equal(new Vector2(-9999f, -9999f), window.windowPosition);
            window.isTransparent = false;
            Send("set_visible", """{"visible":true}""");
            Assert.Equal(Vector2.zero, window.windowPosition);
            Assert.True(window.isTransparent && window.isTopmost);
        }
    }

    public class ReconnectTests : PlayerTest
    {
        /// <summary>
        /// The shell is left down until the test starts it.
        /// </summary>
        public ReconnectTests() : base(shellUp: false)
        {
        }

        /// <summary>
        /// Both counts scan the whole log text, so every earlier match counts too.
        /// </summary>
        private int Attempts => Regex.Matches(log.ToString(), "Attempting reconnect").Count;
        private int Closes => Regex.Matches(log.ToString(), "Disconnected").Count;

        [Fact]
        public void RetriesEveryTwoSecondsWhileTheShellIsAway()
        {
            // First close, then no attempt for 1.9 s, one attempt by 2.1 s that closes again,
            // still one attempt 1.9 s later; the second attempt meets the started shell and gets
            // ready.
            Until(() => Closes == 1);
            Step(1.9f);
            Assert.Equal(0, Attempts);
            Step(0.2f);
            Until(() => Closes == 2);
            Step(1.9f);
            Assert.Equal(1, Attempts);
            shell.Start();
            Until(() => Sent("ready"), Frame);
            Assert.Equal(2, Attempts);
        }
    }

    public class ParentWatcherTests
    {
        [Fact]
        public void QuitsWhenTheWatchedProcessIsGone()
        {
            // A sleep process that ends after about 3 s serves as the watched parent, and its PID
            // is passed with -watchparent to the player started under dotnet.
            using var parent = Process.Start("sleep", "3");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
            start.ArgumentList.Add(typeof(DigitalHuman.Start.Scene).Assembly.Location);
            start.ArgumentList.Add("-watchparent");
            start.ArgumentList.Add(parent.Id.ToString());
            using var player = Process.Start(start);
            try
            {
                // At 1.5 s the parent is alive and the player must still run; within 10 s it must
                // exit and print that the parent PID is gone.
                Thread.Sleep(1500);
                Assert.False(player.HasExited);
                Assert.True(player.WaitForExit(10000));
                Assert.Contains($"parent PID {parent.Id} gone", player.StandardOutput.ReadToEnd());
            }
            finally
            {
                player.Kill();
            }
        }
    }
}

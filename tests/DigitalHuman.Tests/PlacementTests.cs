/*
 * Tests avatar placement and mouse interaction on a 1920 x 1080 screen, as the pixel values imply.
 * Placement commands are checked by projecting the AvatarPositioner root and the bones with
 * OnScreen, whose x and y count from the bottom-left and whose third value is 20 at the camera's
 * distance. Window rectangles are given as fractions measured from the top, so their edges appear
 * at 1080 minus the offset. The interaction tests drive the Input System mouse with presses, moves
 * and scrolls between frames and then read the root, expression weights or camera.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DigitalHuman.Core;
using UniVRM10;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DigitalHuman.Tests
{
    public class PlacementTests : PlayerTest
    {
        private static Transform Root => Find<AvatarPositioner>().transform;

        [Fact]
        public void ScreenPositionCenterPixelsFacingAndReset()
        {
            Load();
            // rel_x 0.75 of 1920 is 1440 px; scale 1.5 becomes the model's local scale.
            Send("set_avatar_screen_pos", """{"rel_x":0.75,"rel_y":0.5,"scale":1.5}""");
            Step(3f);
            Near(1440f, OnScreen(Root.position).x, 3f);
            Near(1.5f, Model.transform.localScale.x, 0.001f);
            // The payload is literally null; centering returns x to 960 and scale to 1.
            Send("set_avatar_center", "null");
            Step(3f);
            Near(960f, OnScreen(Root.position).x, 1f);
            Near(1f, Model.transform.localScale.x, 0.001f);
            // The move applies at once, with no stepping: 100 right and 50 up from the centered
            // height of 339 gives 1060, 389, at depth 20.
            Send("move_avatar_by_pixels", """{"dx":100,"dy":50}""");
            Near(new Vector3(1060f, 389f, 20f), OnScreen(Root.position), 3f);
            // y 0.2 of 1080 is 216 px, and scale 0.5 makes head to foot 540 px, half the screen
            // height.
            Send("set_avatar_relative_pos", """{"x":0.5,"y":0.2,"scale":0.5}""");
            Step(3f);
            Near(216f, OnScreen(Root.position).y, 2f);
            Near(540f, OnScreen(Bone(HumanBodyBones.Head).position).y - OnScreen(Bone(HumanBodyBones.LeftFoot).position).y, 2f);
            Send("set_facing", """{"y_degrees":45}""");
            Step(3f);
            Near(45f, Root.rotation.eulerAngles.y, 0.01f);

            // Reset restores position, rotation and scale at once; centering afterwards must not
            // bring the 45 degree facing back.
            Send("reset_avatar_position");
            Near(Vector3.zero, Root.position, 0f);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, Root.rotation));
            Assert.Equal(Vector3.one, Model.transform.localScale);
            Send("set_avatar_center", "null");
            Step(1f);
            Assert.Equal(0f, Root.rotation.eulerAngles.y);
        }

        [Fact]
        public void PlacesTheAvatarBesideAndOnTopOfAWindow()
        {
            Load();
            // The window spans x 576 to 1152 and 324 to 756 px down from the top; the head-foot
            // midpoint must sit at its vertical center, 1080 - 324 - 216 = 540, to the right of x
            // 1152, with a span of 432 × 1.45 / 1.6 px.
            Send("place_avatar_beside_window", """{"rel_x":0.3,"rel_y":0.3,"rel_w":0.3,"rel_h":0.4,"side":"right"}""");
            Vector3 head = OnScreen(Bone(HumanBodyBones.Head).position), foot = OnScreen(Bone(HumanBodyBones.LeftFoot).position);
            Near(1080f - 324f - 216f, (head.y + foot.y) / 2f, 1f);
            Assert.True((head.x + foot.x) / 2f > 576f + 576f);
            Near(432f * 1.45f / 1.6f, head.y - foot.y, 3f);
            // Without a side the avatar goes to the left, so its head is left of x 576; a zero
            // width is refused and logged.
            Send("place_avatar_beside_window", """{"rel_x":0.3,"rel_y":0.3,"rel_w":0.3,"rel_h":0.4}""");
            head = OnScreen(Bone(HumanBodyBones.Head).position);
            Assert.True(head.x < 576f);
            Send("place_avatar_beside_window", """{"rel_x":0.3,"rel_y":0.3,"rel_w":0,"rel_h":0.4}""");
            Assert.True(Logged("PlaceBeside ignored: degenerate rel size (0,0.4)"));

            // Sitting on the window: the point halfway between the upper and lower left leg bones
            // rests on the window's top edge, 1080 - 324 = 756, and the hips are centered on it at
            // 576 + 288 = 864.
            Send("place_avatar_on_window", """{"rel_x":0.3,"rel_y":0.3,"rel_w":0.3,"rel_h":0.4,"avatar_scale":2}""");
            Vector3 knee = OnScreen((Bone(HumanBodyBones.LeftUpperLeg).position + Bone(HumanBodyBones.LeftLowerLeg).position) / 2f);
            Near(1080f - 324f, knee.y, 1f);
            Near(576f + 288f, OnScreen(Bone(HumanBodyBones.Hips).position).x, 1f);
            Assert.Equal(2f, Model.transform.localScale.x);
        }

        [Fact]
        public void PushTrackingSendsTheRightmostBoneScreenXUntilStopped()
        {
            // Push tracking needs a loaded model; started without one it logs and refuses.
            Send("start_push_tracking");
            Assert.True(Logged("[PushSync] Cannot start — missing components"));
            Load();
            Send("start_push_tracking");
            int before = Count("push_sync");
            Tick(Frame);
            Until(() => Count("push_sync") > before);
            var animator = Model.GetComponent<Animator>();
            // The expected edge is the largest screen x among both hands, head and hips, and the
            // sent right_edge_x must match it within 0.05 px.
            float edge = new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.Head, HumanBodyBones.Hips }
                .Max(b => OnScreen(animator.GetBoneTransform(b).position).x);
            string sent = Regex.Match(Last("push_sync"), "right_edge_x\":([-0-9.]+)").Groups[1].Value;
            Near(edge, float.Parse(sent, CultureInfo.InvariantCulture), 0.05f);

            // After stopping, 0.2 s lets any pending message go out; the next 0.2 s and a frame
            // must add none.
            Send("stop_push_tracking");
            Step(0.2f);
            before = Count("push_sync");
            Step(0.2f);
            Tick(Frame);
            Assert.Equal(before, Count("push_sync"));
        }
    }

    public class InteractionTests : PlayerTest
    {
        private static Mouse Mouse => Mouse.current;
        private static Transform Root => Find<AvatarPositioner>().transform;

        /// <summary>
        /// A full click, with press and release in separate frames.
        /// </summary>
        private static void Click(Vector3 screen)
        {
            Mouse.MoveTo(new Vector2(screen.x, screen.y));
            Mouse.leftButton.Press();
            Tick(Frame);
            Mouse.leftButton.Release();
            Tick(Frame);
        }

        [Fact]
        public void DragsTheAvatarAndDropsItToTheGround()
        {
            Load();
            Drag(new Vector2(100f, 100f));
            Assert.True(Logged("[AvatarDrag] Drag started"));
            Vector3 dragged = OnScreen(Root.position);
            // The release counts as the first drop; about a second later a second drop follows
            // with the root over 50 px lower at the same x.
            Mouse.leftButton.Release();
            Tick(Frame);
            Assert.Equal(1, Count("avatar_dropped"));
            Step(1.1f);
            Until(() => Count("avatar_dropped") == 2);
            Near(dragged.x, OnScreen(Root.position).x, 1f);
            Assert.True(OnScreen(Root.position).y < dragged.y - 50f);

            // Dragging 30 px down puts the root below the ground, where it is released in place
            // without snap-back but still reported as a drop.
            Drag(new Vector2(0f, -30f));
            Mouse.leftButton.Release();
            Tick(Frame);
            Assert.True(Logged("[AvatarDrag] Released below ground — no snap-back"));
            Until(() => Count("avatar_dropped") == 3);
        }

        /// <summary>Presses on the avatar's middle, holds, starts a drag and moves by the given pixels.</summary>
        private static void Drag(Vector2 by)
        {
            // The grab point is 0.85 m above the root; the 0.2 s hold and the first 10 px move
            // start the drag, and the root must then follow the next move one to one, leaving out
            // those first 10 px.
            Vector3 grab = OnScreen(Root.position + new Vector3(0f, 0.85f, 0f));
            Vector3 before = OnScreen(Root.position);
            Mouse.MoveTo(new Vector2(grab.x, grab.y));
            Mouse.leftButton.Press();
            Tick(Frame);
            Step(0.2f);
            Mouse.MoveTo(new Vector2(grab.x + 10f, grab.y));
            Tick(Frame);
            Mouse.MoveTo(new Vector2(grab.x + 10f + by.x, grab.y + by.y));
            Tick(Frame);
            Near(new Vector3(before.x + by.x, before.y + by.y, before.z), OnScreen(Root.position), 1f);
        }

        [Fact]
        public void ClickReactionsDependOnTheHeightAndADoubleClickIsJoy()
        {
            Load();
            // Clicks land at world heights on the reset avatar: 1.6 m gives Happy or Relaxed at
            // 0.7, 1.1 m gives Surprised at 0.7 in their place, 0.3 m gives Angry at 0.5, gone 2.1
            // s later.
            Send("reset_avatar_position");
            Click(OnScreen(new Vector3(0f, 1.6f, 0f)));
            Assert.Equal(0.7f, Math.Max(Weight(ExpressionKey.Happy), Weight(ExpressionKey.Relaxed)));
            Step(0.5f);
            Click(OnScreen(new Vector3(0f, 1.1f, 0f)));
            Assert.True(Logged("[ClickReaction] surprised"));
            Assert.Equal(0.7f, Weight(ExpressionKey.Surprised));
            Assert.Equal(0f, Weight(ExpressionKey.Happy) + Weight(ExpressionKey.Relaxed));
            Step(0.5f);
            Click(OnScreen(new Vector3(0f, 0.3f, 0f)));
            Assert.Equal(0.5f, Weight(ExpressionKey.Angry));
            Step(2.1f);
            Assert.Equal(0f, Weight(ExpressionKey.Angry));
            // Two clicks in a row count as a double click and give joy at full weight; a click off
            // the avatar near the top-left leaves it unchanged.
            Click(OnScreen(new Vector3(0f, 0.3f, 0f)));
            Click(OnScreen(new Vector3(0f, 0.3f, 0f)));
            Assert.True(Logged("[ClickReaction] joy"));
            Assert.Equal(1f, Weight(ExpressionKey.Happy));
            Step(0.5f);
            Click(new Vector3(100f, 1000f, 0f));
            Assert.Equal(1f, Weight(ExpressionKey.Happy));
        }

        [Fact]
        public void MouseZoomsOrbitsAndPansTheCamera()
        {
            // No model is loaded here and the camera starts at 0, 1, 5; a scroll of 10 brings it
            // 0.75 closer, to z 4.25.
            Tick(Frame);
            Near(new Vector3(0f, 1f, 5f), Cam.transform.position, 0.001f);
            Mouse.MoveTo(new Vector2(960f, 540f));
            Mouse.Scroll(10f);
            Tick(Frame);
            Near(new Vector3(0f, 1f, 4.25f), Cam.transform.position, 0.001f);

            // A 100 px right drag orbits 30 degrees: x = 4.25 × sin 30 = 2.125 and z = 4.25 × cos
            // 30 ≈ 3.68, at the same height.
            Mouse.rightButton.Press();
            Mouse.MoveTo(new Vector2(1060f, 540f));
            Tick(Frame);
            Mouse.rightButton.Release();
            Near(new Vector3(4.25f * 0.5f, 1f, 4.25f * Mathf.Cos(30f * Mathf.Deg2Rad)), Cam.transform.position, 0.001f);

            // A 100 px left drag upward pans the camera down by 0.425, a tenth of the 4.25
            // distance, and keeps the view level.
            Mouse.leftButton.Press();
            Tick(Frame);
            Mouse.MoveTo(new Vector2(1060f, 640f));
            Tick(Frame);
            Near(1f - 0.425f, Cam.transform.position.y, 0.001f);
            Near(0f, Cam.transform.forward.y, 0.001f);
        }

        [Fact]
        public void IdleCameraHoldsTheFixedViewThroughInteraction()
        {
            // With a model loaded the idle camera holds 0, 1, 20; the scroll and the talk set and
            // clear isInteracting without moving the view.
            Load();
            var fixedView = new Vector3(0f, 1f, 20f);
            Near(fixedView, Cam.transform.position, 0.001f);
            Mouse.Scroll(10f);
            Tick(Frame);
            Send("start_talking", $$"""{"audio_b64":"{{Convert.ToBase64String(TestFiles.Wav(0.3f))}}"}""");
            Assert.True(Field<bool>(Find<DigitalHuman.CameraControl.IdleCameraController>(), "isInteracting"));
            Step(0.5f);
            Until(() => Sent("done_talking"));
            Assert.False(Field<bool>(Find<DigitalHuman.CameraControl.IdleCameraController>(), "isInteracting"));
            Near(fixedView, Cam.transform.position, 0.001f);
            Near(-1f, Cam.transform.forward.z, 0.001f);
        }
    }
}

/*
 * Tests the commands that drive the loaded model and camera directly: single blendshapes,
 * expressions and bones, camera presets and release, keyframe clips in bone and muscles form,
 * animation files looked up by name, the stop and reset commands, and VRMA playback. Most tests
 * start from LoadAndSettle, which loads the model and steps 0.3 s. Clips travel as a JSON string
 * inside the JSON payload, which is why Quoted serializes them first. Blendshape index 1 on the
 * face mesh is Fcl_MTH_A, following the order the list_blendshapes log shows.
 */
using System.Linq;
using DigitalHuman.Avatar;
using DigitalHuman.CameraControl;
using DigitalHuman.Core;
using UniVRM10;
using UnityEngine;
using Xunit;

namespace DigitalHuman.Tests
{
    public class ControlTests : PlayerTest
    {
        /// <summary>
        /// A one-second, non-looping clip: LeftLowerArm turns from 0 to 30 degrees about y while
        /// Fcl_MTH_A goes from 0 to 100, so halfway the arm is at 15 and the weight at 50.
        /// </summary>
        private const string Nod = """{"duration":1,"loop":false,"keyframes":[{"time":0,"bones":[{"name":"LeftLowerArm","x":0,"y":0,"z":0}],"blendshapes":[{"name":"Fcl_MTH_A","weight":0}]},{"time":1,"bones":[{"name":"LeftLowerArm","x":0,"y":30,"z":0}],"blendshapes":[{"name":"Fcl_MTH_A","weight":100}]}]}""";
        /// <summary>
        /// The muscles form of a one-second clip: muscle 30 goes from 0 to 0.25, and muscle 31 is
        /// absent at the first key and 0.25 at the last.
        /// </summary>
        private const string Muscles = """{"format":"muscles","duration":1,"loop":false,"keyframes":[{"time":0,"muscles":{"30":0}},{"time":1,"muscles":{"30":0.25,"31":0.25}}]}""";

        /// <summary>
        /// Serializes the clip as a JSON string literal, escaping its quotes, so it can sit as the
        /// value of the animation field.
        /// </summary>
        private static string Quoted(string json) => System.Text.Json.JsonSerializer.Serialize(json);
        private static SkinnedMeshRenderer Face => Model.GetComponentInChildren<SkinnedMeshRenderer>();

        private void LoadAndSettle()
        {
            Load();
            Step(0.3f);
        }

        [Fact]
        public void DirectControlOfBlendShapesExpressionsBonesAndCamera()
        {
            LoadAndSettle();
            Send("set_blendshape", """{"name":"Fcl_MTH_A","weight":80}""");
            Assert.Equal(80f, Face.GetBlendShapeWeight(1));
            Send("set_vrm_expression", """{"name":"sorrow","weight":0.7}""");
            Assert.Equal(0.7f, Weight(ExpressionKey.Sad));
            // An unknown expression name lands on Neutral instead of being dropped.
            Send("set_vrm_expression", """{"name":"xyz","weight":0.4}""");
            Assert.Equal(0.4f, Weight(ExpressionKey.Neutral));
            // Bone names match regardless of case, and a plain transform name such as Face is
            // accepted too.
            Send("set_bone", """{"name":"leftlowerarm","x":10,"y":20,"z":0}""");
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(10f, 20f, 0f), Bone(HumanBodyBones.LeftLowerArm).localRotation));
            Send("set_bone", """{"name":"Face","x":0,"y":0,"z":15}""");
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, 15f), Face.transform.localRotation));
            // After clear and reload, the bone name must resolve against the new model rather than
            // the removed one.
            Send("clear_avatar");
            LoadAndSettle();
            Send("set_bone", """{"name":"leftlowerarm","x":10,"y":20,"z":0}""");
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(10f, 20f, 0f), Bone(HumanBodyBones.LeftLowerArm).localRotation));
            Send("set_camera", """{"distance":3,"angle":0,"height":1.5,"fov":40}""");
            Assert.Equal(40f, Cam.fieldOfView);
            Send("list_blendshapes");
            Assert.True(Logged("[BlendShapes] Fcl_EYE_Close, Fcl_MTH_A, Fcl_MTH_I,"));
        }

        [Fact]
        public void CameraPresetsFrameTheModelAndReleaseHandsTheCameraBack()
        {
            // Smooth camera moves take the camera over by disabling both the idle and the mouse
            // controller; the face preset with no model only logs that nothing has been measured
            // yet.
            Send("set_camera_smooth", """{"fov":25}""");
            Assert.False(Find<IdleCameraController>().enabled || Find<MouseCameraControl>().enabled);
            Send("release_camera");
            Send("set_camera_preset", """{"preset":"face"}""");
            Assert.True(Logged("[SmartCamera] No model measured yet"));
            LoadAndSettle();
            Send("set_camera_preset", """{"preset":"upper_body"}""");
            Assert.False(Find<IdleCameraController>().enabled || Find<MouseCameraControl>().enabled);
            float hips = Bone(HumanBodyBones.Hips).position.y, top = Bone(HumanBodyBones.Head).position.y + 0.1f;
            Step(4f);
            // Framing for the 30 degree field of view: half of (top - hips + 0.4) over tan 15°;
            // for example, hips at 1.0 and top at 1.8 give 0.6 / 0.268 ≈ 2.24 m in front, looking
            // down -z.
            float distance = (top - hips + 0.4f) * 0.5f / Mathf.Tan(15f * Mathf.Deg2Rad);
            Near(new Vector3(0f, (hips + top) / 2f, distance), Cam.transform.position, 0.01f);
            Near(-1f, Cam.transform.forward.z, 0.001f);

            Send("set_camera_preset", """{"preset":"orbit"}""");
            // After 24 s of orbit, the return to upper_body must keep z above 0 on each of 240
            // frames, so the way back never swings behind the model, and must end at the same
            // framing.
            Step(24f, 0.1f);
            Send("set_camera_preset", """{"preset":"upper_body"}""");
            for (int i = 0; i < 240; i++)
            {
                Tick(Frame);
                Assert.True(Cam.transform.position.z > 0f);
            }
            Near(new Vector3(0f, (hips + top) / 2f, distance), Cam.transform.position, 0.01f);

            // An explicit distance of 2 and fov of 25 override the computed distance but keep the
            // framed height.
            Send("set_camera_smooth", """{"distance":2,"fov":25}""");
            Step(4f);
            Near(25f, Cam.fieldOfView, 0.01f);
            Near(new Vector3(0f, (hips + top) / 2f, 2f), Cam.transform.position, 0.01f);
            Send("set_camera_preset", """{"preset":"nope"}""");
            Assert.True(Logged("[SmartCamera] Unknown preset: nope"));

            // Release re-enables both controllers, and one frame later the camera is back at the
            // fixed 0, 1, 20 view.
            Send("release_camera");
            Assert.True(Find<IdleCameraController>().enabled && Find<MouseCameraControl>().enabled);
            Tick(Frame);
            Near(new Vector3(0f, 1f, 20f), Cam.transform.position, 0.001f);
        }

        [Fact]
        public void PlayKeyframesMovesBonesAndBlendShapesThenRestores()
        {
            LoadAndSettle();
            var arm = Bone(HumanBodyBones.LeftLowerArm);
            var start = arm.localRotation;
            // Keyframes turn IdleAnimator off for the run; at 0.5 s the values are halfway, and
            // after 1.7 s in all the clip has ended, IdleAnimator is back on and both arm and
            // mouth are restored exactly.
            Send("play_keyframes", $$"""{"animation":{{Quoted(Nod)}}}""");
            Assert.False(Find<IdleAnimator>().enabled);
            Step(0.5f);
            Near(15f, arm.localRotation.eulerAngles.y, 0.5f);
            Near(50f, Face.GetBlendShapeWeight(1), 1f);
            Step(1.2f);
            Assert.True(Find<IdleAnimator>().enabled);
            Assert.Equal(0f, Face.GetBlendShapeWeight(1));
            Assert.Equal(0f, Quaternion.Angle(start, arm.localRotation));
            Send("play_keyframes", $$"""{"animation":{{Quoted(Nod)}}}""");
            Step(1.2f);
            Send("play_keyframes", $$"""{"animation":{{Quoted(Nod)}}}""");
            Assert.Equal(0f, Face.GetBlendShapeWeight(1));
        }

        [Fact]
        public void PlayKeyframesInTheMusclesFormat()
        {
            LoadAndSettle();
            var head = Bone(HumanBodyBones.Head);
            Send("play_keyframes", $$"""{"animation":{{Quoted(Muscles)}}}""");
            var start = head.localRotation;
            Step(0.5f);
            // Halfway both muscles are at 0.125, and the head must be within 0.5 degrees of its
            // start turned 22.5 degrees about x and y.
            Assert.True(Quaternion.Angle(start * Quaternion.Euler(22.5f, 22.5f, 0f), head.localRotation) < 0.5f);
            Assert.False(Find<IdleAnimator>().enabled);
            Step(1.1f);
            Assert.True(Find<IdleAnimator>().enabled);
            Send("play_keyframes", $$"""{"animation":{{Quoted(Muscles)}}}""");
            Step(1.2f);
            Send("play_keyframes", $$"""{"animation":{{Quoted(Muscles)}}}""");
            Assert.True(Quaternion.Angle(start, head.localRotation) < 0.5f);
        }

        [Fact]
        public void PlayAnimationFileTakesVrmaFirstThenJsonAndRefusesNamesOutsideTheFolder()
        {
            LoadAndSettle();
            // Both a VRMA and a JSON file named wave exist, and the VRMA must win; secret.json
            // sits one folder above Animations so the ../secret request has a real file to reach.
            Write("StreamingAssets/Animations/VRMA/wave.vrma", TestFiles.Vrma(1f));
            Write("StreamingAssets/Animations/wave.json", System.Text.Encoding.UTF8.GetBytes(Nod));
            Write("StreamingAssets/Animations/nod.json", System.Text.Encoding.UTF8.GetBytes(Nod));
            Write("StreamingAssets/Animations/flex.json", System.Text.Encoding.UTF8.GetBytes(Muscles));
            Write("StreamingAssets/secret.json", System.Text.Encoding.UTF8.GetBytes(Nod));

            Send("play_animation_file", """{"name":"wave"}""");
            Assert.True(Logged("[MessageRouter] Playing VRMA: wave, loop=False"));
            Assert.NotNull(Model.Runtime.VrmAnimation);
            Send("stop_vrma");
            Step(0.5f);

            var arm = Bone(HumanBodyBones.LeftLowerArm);
            var start = arm.localRotation;
            // loop true is reported as loops = -1; 2.5 s into one-second cycles the arm is
            // mid-swing and more than 5 degrees from its start.
            Send("play_animation_file", """{"name":"nod","loop":true}""");
            Assert.True(Logged("[MessageRouter] Playing JSON: nod, loops=-1"));
            Step(2.5f);
            Assert.True(Quaternion.Angle(start, arm.localRotation) > 5f);

            // An explicit loops count, here 2, is passed through to the muscles player.
            Send("play_animation_file", """{"name":"flex","loops":2}""");
            Assert.True(Logged("[MuscleAnim] Playing: 2 keyframes, duration=1s, loops=2"));
            Send("play_animation_file", """{"name":"../secret"}""");
            Assert.True(Logged("[MessageRouter] Animation not found: ../secret (no VRMA or JSON)"));
        }

        [Fact]
        public void StopAnimationResetPoseAndStoppingLoops()
        {
            LoadAndSettle();
            var arm = Bone(HumanBodyBones.LeftLowerArm);
            var initial = arm.localRotation;
            Send("set_bone", """{"name":"LeftLowerArm","x":40,"y":0,"z":0}""");
            Send("set_blendshape", """{"name":"Fcl_MTH_A","weight":80}""");
            // reset_pose undoes both the bone turn and the blendshape in one step.
            Send("reset_pose");
            Assert.Equal(0f, Quaternion.Angle(initial, arm.localRotation));
            Assert.Equal(0f, Face.GetBlendShapeWeight(1));

            var muscles = Find<MuscleAnimPlayer>();
            // stop_looping_animation ends an endless loop, clearing playCoroutine, but leaves a
            // run with a finite loops count of 3 playing.
            Send("play_keyframes", $$"""{"animation":{{Quoted(Muscles.Replace("\"loop\":false", "\"loop\":true"))}}}""");
            Send("stop_looping_animation");
            Assert.Null(Field<Coroutine>(muscles, "playCoroutine"));
            Write("StreamingAssets/Animations/flex.json", System.Text.Encoding.UTF8.GetBytes(Muscles));
            Send("play_animation_file", """{"name":"flex","loops":3}""");
            Send("stop_looping_animation");
            Assert.NotNull(Field<Coroutine>(muscles, "playCoroutine"));

            Send("play_keyframes", $$"""{"animation":{{Quoted(Nod.Replace("\"loop\":false", "\"loop\":true"))}}}""");
            Step(0.5f);
            // stop_all_animations clears the coroutines of both the keyframe executor and the
            // muscles player, and IdleAnimator is on again 0.5 s later.
            Send("stop_all_animations");
            Assert.Null(Field<Coroutine>(Find<RemoteExecutor>(), "animationCoroutine"));
            Assert.Null(Field<Coroutine>(muscles, "playCoroutine"));
            Step(0.5f);
            Assert.True(Find<IdleAnimator>().enabled);
        }

        [Fact]
        public void PlayVrmaHandsTheAnimationToTheModelUntilItEndsOrStops()
        {
            LoadAndSettle();
            // The path from Write is sent as is, so play_vrma reads a file outside
            // StreamingAssets.
            string path = Write("clips/hop.vrma", TestFiles.Vrma(1f));
            Send("play_vrma", $$"""{"path":"{{path}}","loop":false}""");
            Assert.True(Logged("[VrmaPlayer] Playing VRMA: duration=1.00s, loop=False"));
            Assert.NotNull(Model.Runtime.VrmAnimation);
            Step(0.5f);
            // Halfway through the 1 s clip the upper arm is about 35 degrees from identity, away
            // from the 65 degree idle pose, so the clip is driving it.
            Near(35f, Quaternion.Angle(Quaternion.identity, Bone(HumanBodyBones.LeftUpperArm).localRotation), 2f);
            Step(0.7f);
            // At 1.2 s the clip has ended, and both the model's VrmAnimation and the
            // Vrm10AnimationInstance are gone.
            Assert.True(Logged("[VrmaPlayer] VRMA playback finished"));
            Assert.Null(Model.Runtime.VrmAnimation);
            Assert.Null(Find<Vrm10AnimationInstance>());

            // A looping clip is still attached after 3 s and is removed one frame after stop_vrma.
            Send("play_vrma", $$"""{"path":"{{path}}","loop":true}""");
            Step(3f);
            Assert.NotNull(Model.Runtime.VrmAnimation);
            Send("stop_vrma");
            Tick(Frame);
            Assert.Null(Model.Runtime.VrmAnimation);
            Assert.Null(Find<Vrm10AnimationInstance>());
            // Muscles keyframes still turn IdleAnimator off after VRMA playback has been stopped.
            Send("play_keyframes", $$"""{"animation":{{Quoted(Muscles)}}}""");
            Step(0.5f);
            Assert.False(Find<IdleAnimator>().enabled);
            Send("play_vrma", """{"path":"missing.vrma"}""");
            Assert.True(Logged("[VrmaPlayer] VRMA file not found: missing.vrma"));
        }
    }
}

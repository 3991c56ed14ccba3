/*
 * Exercises avatar loading and the behaviour built on a loaded model through the PlayerTest base.
 * Each test sends a named command with a JSON payload, advances time with Tick, Step or Until,
 * then checks the outgoing events counted by name, log lines, bone transforms and expression
 * weights. Most tests start from Load; the file-loading test instead writes model files with Write
 * and TestFiles and loads them by path, by base64 data and by binary frame. Assertions read state
 * after fixed amounts of stepped time, so the Step durations are part of what each test pins down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DigitalHuman.Avatar;
using DigitalHuman.Core;
using DigitalHuman.Interaction;
using UniVRM10;
using UnityEngine;
using Xunit;

namespace DigitalHuman.Tests
{
    public class AvatarTests : PlayerTest
    {
        [Fact]
        public void LoadsAVrmFromStreamingAssetsAndTheComponentsFindIt()
        {
            Load();
            Assert.Equal(1, Count("avatar_loaded"));
            Assert.Same(Find<AvatarLoader>().transform, Model.transform.parent);
            Assert.NotNull(Model.GetComponent<CapsuleCollider>());
            Assert.NotNull(Find<IdleAnimator>().TPoseMuscles);
            // 52 is the blendshape count of the Face mesh of the default model, and the same
            // number must appear in the loader's log line.
            Assert.Equal(52, Find<RemoteExecutor>().GetBlendShapeNames().Length);
            Assert.True(Logged("[AvatarLoader] Mesh 'Face' has 52 blendshapes:"));
        }

        [Fact]
        public void LoadsFromEachFolderFromDataAndFromABinaryFrame()
        {
            // Waits for the n-th avatar_loaded and the n-th avatar_dropped, so each of the four
            // loads below must also end in a drop. It then checks the new model's pose: the left
            // hand at a smaller world x than the hips, and the face mesh's local forward tilted so
            // its y is below -0.3.
            void Loaded(int n)
            {
                Until(() => Count("avatar_loaded") == n);
                Until(() => Count("avatar_dropped") == n, Frame);
                Assert.True(Bone(HumanBodyBones.LeftHand).position.x < Bone(HumanBodyBones.Hips).position.x && (Model.GetComponentInChildren<SkinnedMeshRenderer>().transform.localRotation * Vector3.forward).y < -0.3f);
            }
            // The request names only b.vrm while the file sits in the S3 subfolder, so the first
            // load shows the lookup reaches folders below StreamingAssets; this file alone is
            // built with vrm0 set.
            Write("StreamingAssets/S3/b.vrm", TestFiles.Vrm(vrm0: true));
            Send("load_avatar", """{"vrm_path":"b.vrm"}""");
            Loaded(1);
            // The path Write returns is sent as is, so this load reads a file outside
            // StreamingAssets.
            string full = Write("elsewhere/c.vrm", TestFiles.Vrm());
            Send("load_avatar", $$"""{"vrm_path":"{{full}}"}""");
            Loaded(2);
            Send("load_avatar_data", $$"""{"vrm_b64":"{{Convert.ToBase64String(TestFiles.Vrm())}}"}""");
            Loaded(3);
            // A binary frame made of the ASCII tag DVRM followed by the raw VRM bytes, with no
            // JSON around it.
            shell.SendBinary("DVRM"u8.ToArray().Concat(TestFiles.Vrm()).ToArray());
            Loaded(4);
        }

        [Fact]
        public void AFailedLoadIsReportedAndLeavesNoAvatar()
        {
            Load();
            Send("load_avatar", """{"vrm_path":"missing.vrm"}""");
            Until(() => Sent("avatar_load_failed"));
            // The whole message is compared, so the payload shape, the error text and the ts of 0
            // are all fixed.
            Assert.Equal("""{"type":"avatar_load_failed","payload":{"error":"File not found"},"ts":0}""", Last("avatar_load_failed"));
            Write("StreamingAssets/notes.txt", "not a model"u8.ToArray());
            Send("load_avatar", """{"vrm_path":"notes.txt"}""");
            Until(() => Count("avatar_load_failed") == 2);
            Assert.Contains("Not a GLB file", Last("avatar_load_failed"));
            // A VRMA animation is still a GLB, so it passes the GLB check and fails later on the
            // missing VRM extension.
            Send("load_avatar_data", $$"""{"vrm_b64":"{{Convert.ToBase64String(TestFiles.Vrma(1f))}}"}""");
            Until(() => Count("avatar_load_failed") == 3);
            Assert.Contains("GLB has no VRM extension", Last("avatar_load_failed"));
            // A model was loaded at the start, so a null Model after a frame shows the earlier
            // avatar is gone as well.
            Tick(Frame);
            Assert.Null(Model);
        }

        [Fact]
        public void AModelSwapRebuildsTheAnimationComponentsAndClearRemovesTheModel()
        {
            Load();
            // References to the first model and its IdleAnimator are kept so the swap can be
            // checked to have let them go: both must compare equal to null afterwards.
            var oldIdle = Find<IdleAnimator>();
            var oldModel = Model;
            Load();
            Assert.True(Logged("[AvatarLoader] Components recreated for model swap"));
            Assert.True(oldModel == null && oldIdle == null);
            Assert.NotNull(Model);
            Assert.NotNull(Find<IdleAnimator>().TPoseMuscles);
            Assert.NotNull(Find<MuscleAnimPlayer>());
            Assert.NotNull(Find<VrmaPlayer>());
            // After 0.3 s the rebuilt components must still report all 52 blendshapes of the new
            // model.
            Step(0.3f);
            Assert.Equal(52, Find<RemoteExecutor>().GetBlendShapeNames().Length);

            Send("clear_avatar");
            Tick(Frame);
            Assert.Null(Model);
        }

        [Fact]
        public void PlayAnimationPlaysAGestureTriggerOfTheLoadedModel()
        {
            // Before any model exists the gesture request finds no animator; after Load it finds
            // one whose controller has no wave trigger.
            Send("play_animation", """{"name":"wave"}""");
            Assert.True(Logged("[Gesture] No animator assigned"));
            Load();
            Send("play_animation", """{"name":"wave"}""");
            Assert.True(Logged("[Gesture] Unknown gesture: wave"));

            // A controller with a single wave trigger is put into the loader's private
            // animatorController field and the model is loaded again, so the reloaded model's
            // animator can fire the gesture.
            var trigger = new AnimatorControllerParameter { name = "wave", type = AnimatorControllerParameterType.Trigger };
            SetField(Find<AvatarLoader>(), "animatorController", new RuntimeAnimatorController(trigger));
            Load();
            Send("play_animation", """{"name":"wave"}""");
            Assert.True(Logged("[Gesture] Playing: wave"));
        }

        [Fact]
        public void SetExpressionFadesInReturnsToNeutralAndSpawnsParticles()
        {
            Load();
            // joy maps to the Happy key; duration 0.5 is the fade-in, so after 0.6 s the weight is
            // a full 1.
            Send("set_expression", """{"name":"joy","weight":1,"duration":0.5}""");
            Step(0.6f);
            Assert.Equal(1f, Weight(ExpressionKey.Happy));
            // The list is fetched once, so the later Assert.Empty on this same reference shows the
            // component clears it in place rather than replacing it.
            var particles = Field<List<GameObject>>(Find<EmotionParticles>(), "activeParticles");
            Assert.Equal(3, particles.Count);
            Assert.Equal(1f, particles[0].GetComponent<Renderer>().material.color.r);
            Assert.Null(particles[0].GetComponent<Collider>());
            // Timeline from the send: full at 0.6 s, still full at 2.4 s, back to 0 with all
            // particles gone at 3.6 s, so the expression holds and then returns to neutral between
            // 2.4 and 3.6 s.
            Step(1.8f);
            Assert.Equal(1f, Weight(ExpressionKey.Happy));
            Step(1.2f);
            Assert.Equal(0f, Weight(ExpressionKey.Happy));
            Assert.Empty(particles);

            // neutral, then joy, then 0.4 s later sorrow with no fade: sorrow replaces joy
            // entirely, leaving Happy at 0 and Sad at 0.8, and the list grows to 6, which fits 3
            // each for joy and sorrow and none for neutral.
            Send("set_expression", """{"name":"neutral","weight":0,"duration":0.5}""");
            Send("set_expression", """{"name":"joy","weight":1,"duration":0.5}""");
            Step(0.4f);
            Send("set_expression", """{"name":"sorrow","weight":0.8,"duration":0}""");
            Step(0.6f);
            Assert.Equal(0f, Weight(ExpressionKey.Happy));
            Assert.Equal(0.8f, Weight(ExpressionKey.Sad));
            Assert.Equal(6, particles.Count);
        }

        [Fact]
        public void IdleLifeBlinksBreathesRelaxesTheArmsAndPausesTheHeadWhileTalking()
        {
            Load();
            // The relaxed arm pose is checked as a 65 degree turn of the upper arm from identity,
            // compared to one decimal place.
            Assert.Equal(65f, Quaternion.Angle(Quaternion.identity, Bone(HumanBodyBones.LeftUpperArm).localRotation), 1);
            float blink = 0f, low = float.MaxValue, high = float.MinValue;
            // Over 360 frames the largest blink weight must pass 0.5, and the spine's local height
            // must swing by 0.006 ± 0.001 from lowest to highest.
            for (int i = 0; i < 360; i++)
            {
                Tick(Frame);
                blink = Math.Max(blink, Weight(ExpressionKey.Blink));
                low = Math.Min(low, Bone(HumanBodyBones.Spine).localPosition.y);
                high = Math.Max(high, Bone(HumanBodyBones.Spine).localPosition.y);
            }
            Assert.True(blink > 0.5f);
            Near(0.006f, high - low, 0.001f);

            var head = Bone(HumanBodyBones.Head);
            // The head's local rotation must equal the private headBase times a sway built from
            // three sines of the current time; at t = 0 every sine is 0 and the sway is the
            // identity.
            float t = Time.time;
            var sway = Quaternion.Euler(Mathf.Sin(t * 0.8f) * 18f, Mathf.Sin(t * 0.5f) * 8f, Mathf.Sin(t * 0.3f) * 10f);
            Assert.True(Quaternion.Angle(Field<Quaternion>(Find<IdleAnimator>(), "headBase") * sway, head.localRotation) < 0.1f);
            // A 1 s WAV is sent; the head must hold exactly still while talking, still 1.8 s after
            // done_talking, and move again only 0.5 s after that.
            Send("start_talking", $$"""{"audio_b64":"{{Convert.ToBase64String(TestFiles.Wav(1f))}}"}""");
            var still = head.localRotation;
            Step(0.5f);
            Assert.Equal(0f, Quaternion.Angle(still, head.localRotation));
            Step(0.6f);
            Until(() => Sent("done_talking"));
            Step(1.8f);
            Assert.Equal(0f, Quaternion.Angle(still, head.localRotation));
            Step(0.5f);
            Assert.True(Quaternion.Angle(still, head.localRotation) > 0.1f);
        }

        [Fact]
        public void PointAtRaisesTheRightArmTowardTheScreenPoint()
        {
            Load();
            var arm = Bone(HumanBodyBones.RightUpperArm);
            var rest = arm.localRotation;
            // At 960 x 540 the point (960, 0) is logged as (1.00, 1.00): x is 960 / 960, and y is
            // flipped from the top edge, 1 - 0 / 540.
            Screen.SetResolution(960, 540, false);
            Send("point_at", """{"x":960,"y":0}""");
            Assert.True(Logged("[PointController] Pointing at (1.00, 1.00)"));
            Step(1.5f);
            // After 1.5 s the upper arm must be within 1 degree of its rest rotation turned -60
            // degrees about x and -100 about z, and 2 s later back within 1 degree of rest.
            var target = rest * Quaternion.Euler(-60f, 0f, -100f);
            Assert.True(Quaternion.Angle(target, arm.localRotation) < 1f);
            Step(2f);
            Assert.True(Quaternion.Angle(rest, arm.localRotation) < 1f);
        }

        [Fact]
        public void StartDanceBouncesTheHipsOnTheBeatAndStopDanceStops()
        {
            Load();
            var hips = Bone(HumanBodyBones.Hips);
            float rest = hips.localPosition.y;
            // A bpm of 0 falls back to 120, one beat every 0.5 s; a quarter beat in, at 0.125 s,
            // the hips must sit 0.02 below rest with Happy at 0.6.
            Send("start_dance", """{"bpm":0}""");
            Assert.True(Logged("[Dance] Started at 120 BPM"));
            Step(0.125f);
            Near(rest - 0.02f, hips.localPosition.y, 0.001f);
            Assert.Equal(0.6f, Weight(ExpressionKey.Happy));
            // After stop_dance the hips stay exactly where they stopped instead of easing back,
            // and a new start takes the given 90.
            Send("stop_dance");
            var stopped = hips.localPosition;
            Step(0.1f);
            Assert.Equal(stopped, hips.localPosition);
            Send("start_dance", """{"bpm":90}""");
            Assert.True(Logged("[Dance] Started at 90 BPM"));
        }
    }
}

/*
 * Dispatches each JSON text message by its type field to avatar, dance, pointing, camera,
 * animation, positioning and window components in the Unity scene. HandleMessage reads the type
 * with WSMessageParser.ParseType, then for types that carry data parses one of the payload classes
 * and forwards its fields. The point and dance controllers are looked up once in the constructor,
 * while the other components are searched for in the scene on every message that needs them. A
 * null payload or a missing component turns a message into a no-op. Types that match no case fall
 * through the switch with no effect.
 */
using System;
using UnityEngine;
using DigitalHuman.Avatar;
using DigitalHuman.Core;
using DigitalHuman.App;
using DigitalHuman.CameraControl;

namespace DigitalHuman.Network
{
    /// <summary>
    /// Routes incoming WebSocket messages to the appropriate avatar controller methods.
    /// </summary>
    public class MessageRouter
    {
        /// <summary>
        /// HandleMessage calls into this field without a null check for the talking, expression,
        /// animation and avatar-loading types, so the constructor argument must not be null.
        /// </summary>
        private readonly AvatarController avatar;
        /// <summary>
        /// Looked up only once, in the constructor; if no PointController exists at that moment
        /// this stays null and point_at is ignored for the router's whole lifetime. danceController
        /// below behaves the same way for the dance messages.
        /// </summary>
        private readonly PointController pointController;
        private readonly DanceController danceController;

        /// <summary>
        /// A property rather than a cached field, so every read runs a fresh scene search. A branch
        /// such as set_blendshape reads it twice, once for the null check and once for the call.
        /// </summary>
        private RemoteExecutor executor => UnityEngine.Object.FindFirstObjectByType<RemoteExecutor>();

        public MessageRouter(AvatarController avatar)
        {
            this.avatar = avatar;
            this.pointController = UnityEngine.Object.FindFirstObjectByType<PointController>();
            this.danceController = UnityEngine.Object.FindFirstObjectByType<DanceController>();
        }

        /// <summary>
        /// Runs the whole switch synchronously on the caller's thread. Invalid base64 in
        /// audio_chunk or load_avatar_data makes Convert.FromBase64String throw a FormatException,
        /// and nothing here catches it, so it propagates to whoever called HandleMessage.
        /// </summary>
        public void HandleMessage(string json)
        {
            string type = WSMessageParser.ParseType(json);
            if (type == "set_topmost")
            {
                // Math.Min keeps Substring in range for messages shorter than 200 characters, so
                // at most the first 200 characters are logged.
                Debug.Log($"[MessageRouter] GOT set_topmost raw: {json.Substring(0, Math.Min(json.Length, 200))}");
            }

            switch (type)
            {
                case "start_talking":
                    var talk = WSMessageParser.ParsePayload<StartTalkingPayload>(json);
                    if (talk != null) avatar.StartTalking(talk);
                    break;

                case "stop_talking":
                    avatar.StopTalking();
                    break;

                case "talking_begin":
                {
                    var tb = WSMessageParser.ParsePayload<TalkingBeginPayload>(json);
                    if (tb == null) break;
                    // A zero or negative value falls back to a default. For example, sample_rate 0
                    // and channels 2 gives 44100 Hz stereo, and both fields at 0 gives 44100 Hz
                    // mono.
                    int sr = tb.sample_rate > 0 ? tb.sample_rate : 44100;
                    int ch = tb.channels > 0 ? tb.channels : 1;
                    avatar.BeginTalkingStream(sr, ch, tb.text);
                    break;
                }

                case "audio_chunk":
                {
                    var ac = WSMessageParser.ParsePayload<AudioChunkPayload>(json);
                    // An empty or null pcm_b64 is skipped before decoding, so no zero-length chunk
                    // is ever appended to the stream.
                    if (ac == null || string.IsNullOrEmpty(ac.pcm_b64)) break;
                    byte[] pcm = Convert.FromBase64String(ac.pcm_b64);
                    avatar.AppendStreamingAudio(pcm);
                    break;
                }

                case "talking_end":
                    avatar.EndTalkingStream();
                    break;

                case "set_expression":
                    var expr = WSMessageParser.ParsePayload<SetExpressionPayload>(json);
                    if (expr != null) avatar.SetExpression(expr.name, expr.weight, expr.duration);
                    break;

                case "play_animation":
                    var gesture = WSMessageParser.ParsePayload<PlayAnimationPayload>(json);
                    if (gesture != null) avatar.PlayAnimation(gesture.name);
                    break;

                case "load_avatar":
                    var load = WSMessageParser.ParsePayload<LoadAvatarPayload>(json);
                    if (load != null) avatar.LoadAvatar(load.vrm_path);
                    break;

                case "load_avatar_data":
                    var loadData = WSMessageParser.ParsePayload<LoadAvatarDataPayload>(json);
                    // This path checks vrm_b64 for empty before decoding; load_avatar instead
                    // passes vrm_path through as given.
                    if (loadData == null || string.IsNullOrEmpty(loadData.vrm_b64)) break;
                    byte[] vrmBytes = Convert.FromBase64String(loadData.vrm_b64);
                    Debug.Log($"[MessageRouter] load_avatar_data: {vrmBytes.Length} bytes");
                    avatar.LoadAvatarFromBytes(vrmBytes);
                    break;

                case "clear_avatar":
                    avatar.ClearAvatar();
                    break;

                case "point_at":
                    var pos = WSMessageParser.ParsePayload<SetPositionPayload>(json);
                    // Both the payload and the controller captured in the constructor must be
                    // non-null before pointing.
                    if (pos != null && pointController != null)
                        pointController.PointAtScreen(pos.x, pos.y);
                    break;

                case "start_dance":
                    if (danceController != null)
                    {
                        var dancePayload = WSMessageParser.ParsePayload<DanceBpmPayload>(json);
                        // The bpm is used only when it is positive, so a payload of {"bpm":0}, a
                        // negative value or an unparsable payload all start the dance at 120 BPM.
                        float bpm = (dancePayload != null && dancePayload.bpm > 0) ? dancePayload.bpm : 120f;
                        danceController.StartDance(bpm);
                    }
                    break;

                case "stop_dance":
                    if (danceController != null) danceController.StopDance();
                    break;

                // --- VRM commands ---
                case "set_blendshape":
                {
                    var cmd = WSMessageParser.ParsePayload<BlendShapeCommand>(json);
                    // Executor branches like this one need both a parsed command and a
                    // RemoteExecutor in the scene; with either missing, the message is dropped
                    // silently.
                    if (cmd != null && executor != null) executor.SetBlendShape(cmd.name, cmd.weight);
                    break;
                }
                case "set_vrm_expression":
                {
                    var cmd = WSMessageParser.ParsePayload<VrmExpressionCommand>(json);
                    if (cmd != null && executor != null) executor.SetExpression(cmd.name, cmd.weight);
                    break;
                }
                case "set_bone":
                {
                    var cmd = WSMessageParser.ParsePayload<BoneCommand>(json);
                    if (cmd != null && executor != null) executor.SetBoneRotation(cmd.name, new Vector3(cmd.x, cmd.y, cmd.z));
                    break;
                }
                case "set_camera":
                {
                    var cmd = WSMessageParser.ParsePayload<CameraCommand>(json);
                    // All four values go through unchanged, so any field the sender leaves out
                    // arrives as the payload's default value.
                    if (cmd != null && executor != null) executor.SetCamera(cmd.distance, cmd.angle, cmd.height, cmd.fov);
                    break;
                }
                case "set_camera_preset":
                {
                    var cmd = WSMessageParser.ParsePayload<CameraPresetCommand>(json);
                    if (cmd != null)
                    {
                        var cam = UnityEngine.Object.FindFirstObjectByType<SmartCameraController>();
                        // Logs whether a SmartCameraController was found, because the preset is
                        // silently dropped when none exists.
                        Debug.Log($"[MessageRouter] set_camera_preset: {cmd.preset}, smartCam={cam != null}");
                        if (cam != null) cam.ApplyPreset(cmd.preset);
                    }
                    break;
                }
                case "set_camera_smooth":
                {
                    // CameraSmoothCommand fields are float?, so null values reach SetSmooth
                    // unchanged.
                    var cmd = WSMessageParser.ParsePayload<CameraSmoothCommand>(json);
                    if (cmd != null)
                    {
                        var cam = UnityEngine.Object.FindFirstObjectByType<SmartCameraController>();
                        if (cam != null) cam.SetSmooth(cmd.distance, cmd.height, cmd.angle, cmd.fov, cmd.speed);
                    }
                    break;
                }
                case "release_camera":
                {
                    var cam = UnityEngine.Object.FindFirstObjectByType<SmartCameraController>();
                    if (cam != null) cam.Release();
                    break;
                }
                case "play_keyframes":
                {
                    var cmd = WSMessageParser.ParsePayload<KeyframePayload>(json);
                    if (cmd != null && cmd.animation != null)
                    {
                        // This is a plain substring test on the raw animation text, not a JSON
                        // parse. It matches only the exact "format":"muscles" form with no
                        // whitespace around the colon; any other text goes to the executor's
                        // keyframe player.
                        if (cmd.animation.Contains("\"format\":\"muscles\""))
                        {
                            var mPlayer = UnityEngine.Object.FindFirstObjectByType<MuscleAnimPlayer>();
                            if (mPlayer != null) mPlayer.PlayMuscleAnimation(cmd.animation);
                        }
                        else if (executor != null)
                        {
                            executor.PlayKeyframeAnimation(cmd.animation);
                        }
                    }
                    break;
                }
                case "play_animation_file":
                {
                    var cmd = WSMessageParser.ParsePayload<AnimFilePayload>(json);
                    if (cmd != null && !string.IsNullOrEmpty(cmd.name))
                    {
                        // Combines the two looping fields. {"loop":true} gives isLoop true and
                        // loops -1, {"loops":3} gives isLoop false and loops 3, and {"loops":-1}
                        // gives isLoop true and loops -1.
                        bool isLoop = cmd.loop || cmd.loops == -1;
                        int loops = cmd.loops;
                        if (cmd.loop && loops == 0) loops = -1;

                        // Check VRMA first (bone-local format)
                        string animDir = System.IO.Path.Combine(Application.streamingAssetsPath, "Animations");
                        string vrmaDir = System.IO.Path.Combine(animDir, "VRMA");
                        // cmd.name comes straight from the message and may contain separators or
                        // "..", so IsUnderFolder must accept the resolved path before File.Exists
                        // or any file read is tried.
                        string vrmaPath = System.IO.Path.Combine(vrmaDir, cmd.name + ".vrma");
                        if (IsUnderFolder(vrmaDir, vrmaPath) && System.IO.File.Exists(vrmaPath))
                        {
                            Debug.Log($"[MessageRouter] Playing VRMA: {cmd.name}, loop={isLoop}");
                            var vPlayer = UnityEngine.Object.FindFirstObjectByType<VrmaPlayer>();
                            // The VRMA player receives only the isLoop flag; a positive loop count
                            // is reduced to a single playthrough here.
                            if (vPlayer != null) vPlayer.PlayVrma(vrmaPath, isLoop);
                        }
                        else
                        {
                            // JSON (world-space or muscles)
                            string animPath = System.IO.Path.Combine(animDir, cmd.name + ".json");
                            // This is the fallback to a JSON file in the Animations folder itself,
                            // used only when no matching .vrma file was accepted.
                            if (IsUnderFolder(animDir, animPath) && System.IO.File.Exists(animPath))
                            {
                                string jsonData = System.IO.File.ReadAllText(animPath);
                                // Any nonzero loops, whether a positive count or -1, rewrites
                                // every exact "loop":false in the file text to "loop":true. Other
                                // spacing is left as it is.
                                if (loops != 0)
                                    jsonData = jsonData.Replace("\"loop\":false", "\"loop\":true");
                                Debug.Log($"[MessageRouter] Playing JSON: {cmd.name}, loops={loops}");
                                if (jsonData.Contains("\"format\":\"muscles\""))
                                {
                                    var mPlayer = UnityEngine.Object.FindFirstObjectByType<MuscleAnimPlayer>();
                                    // Only the muscle player receives the loop count; the executor
                                    // path below gets the edited text alone.
                                    if (mPlayer != null) mPlayer.PlayMuscleAnimation(jsonData, loops);
                                }
                                else if (executor != null)
                                {
                                    executor.PlayKeyframeAnimation(jsonData);
                                }
                            }
                            else
                            {
                                Debug.LogWarning($"[MessageRouter] Animation not found: {cmd.name} (no VRMA or JSON)");
                            }
                        }
                    }
                    break;
                }
                // Both message types reach this block. It differs from stop_all_animations only in
                // calling ResetToInitialPose rather than StopAnimation on the executor.
                case "stop_animation":
                case "reset_pose":
                {
                    if (executor != null)
                    {
                        executor.ResetToInitialPose();
                    }
                    var mPlayer = UnityEngine.Object.FindFirstObjectByType<MuscleAnimPlayer>();
                    if (mPlayer != null) mPlayer.Stop();
                    var vPlayer = UnityEngine.Object.FindFirstObjectByType<VrmaPlayer>();
                    if (vPlayer != null) vPlayer.StopVrma();
                    break;
                }
                case "stop_looping_animation":
                {
                    // Stop only looping animations, let one-shots finish
                    var mPlayer = UnityEngine.Object.FindFirstObjectByType<MuscleAnimPlayer>();
                    // Only the muscle player is asked to stop here; the executor and the VRMA
                    // player keep running.
                    if (mPlayer != null) mPlayer.StopIfLooping();
                    break;
                }
                case "stop_all_animations":
                {
                    // Stop everything
                    if (executor != null)
                    {
                        executor.StopAnimation();
                    }
                    var mPlayer = UnityEngine.Object.FindFirstObjectByType<MuscleAnimPlayer>();
                    if (mPlayer != null) mPlayer.Stop();
                    var vPlayer = UnityEngine.Object.FindFirstObjectByType<VrmaPlayer>();
                    if (vPlayer != null) vPlayer.StopVrma();
                    break;
                }
                case "play_vrma":
                {
                    var cmd = WSMessageParser.ParsePayload<VrmaPayload>(json);
                    // The path and loop flag from the message go to VrmaPlayer as given. Unlike
                    // most branches, a missing player is reported as a warning.
                    if (cmd != null && !string.IsNullOrEmpty(cmd.path))
                    {
                        var vPlayer = UnityEngine.Object.FindFirstObjectByType<VrmaPlayer>();
                        if (vPlayer != null)
                            vPlayer.PlayVrma(cmd.path, cmd.loop);
                        else
                            Debug.LogWarning("[MessageRouter] No VrmaPlayer found in scene");
                    }
                    break;
                }
                case "stop_vrma":
                {
                    var vPlayer = UnityEngine.Object.FindFirstObjectByType<VrmaPlayer>();
                    if (vPlayer != null)
                        vPlayer.StopVrma();
                    break;
                }
                // --- Avatar Camera Positioning ---
                case "set_avatar_screen_pos":
                {
                    var cmd = WSMessageParser.ParsePayload<AvatarScreenPosCommand>(json);
                    if (cmd != null)
                    {
                        var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                        if (positioner != null)
                            positioner.SetScreenPosition(cmd.rel_x, cmd.rel_y, cmd.scale);
                    }
                    break;
                }
                case "set_avatar_relative_pos":
                {
                    var cmd = WSMessageParser.ParsePayload<AvatarRelativePosCommand>(json);
                    if (cmd != null)
                    {
                        var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                        if (positioner != null)
                            positioner.SetRelativePosition(cmd.x, cmd.y, cmd.scale);
                    }
                    break;
                }
                case "place_avatar_beside_window":
                {
                    var cmd = WSMessageParser.ParsePayload<AvatarBesideWindowCommand>(json);
                    if (cmd != null)
                    {
                        var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                        if (positioner != null)
                            positioner.PlaceBesideWindow(cmd.rel_x, cmd.rel_y, cmd.rel_w, cmd.rel_h, cmd.side ?? "left");
                    }
                    break;
                }
                case "set_avatar_center":
                {
                    var cmd = WSMessageParser.ParsePayload<AvatarCenterCommand>(json);
                    // The positioner is searched for even when the payload fails to parse, and a
                    // null payload centers at scale 1.0.
                    var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                    if (positioner != null)
                        positioner.SetCenter(cmd != null ? cmd.scale : 1.0f);
                    break;
                }
                case "place_avatar_on_window":
                {
                    var cmd = WSMessageParser.ParsePayload<AvatarOnWindowCommand>(json);
                    if (cmd != null)
                    {
                        var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                        if (positioner != null)
                            positioner.PlaceOnTopOfWindow(cmd.rel_x, cmd.rel_y, cmd.rel_w, cmd.rel_h, cmd.avatar_scale);
                    }
                    break;
                }
                case "reset_avatar_position":
                {
                    var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                    if (positioner != null)
                        positioner.Reset();
                    break;
                }
                case "set_facing":
                {
                    var cmd = WSMessageParser.ParsePayload<FacingPayload>(json);
                    if (cmd != null)
                    {
                        var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                        if (positioner != null)
                            positioner.SetFacing(cmd.y_degrees);
                    }
                    break;
                }
                case "move_avatar_by_pixels":
                {
                    var cmd = WSMessageParser.ParsePayload<MoveByPixelsPayload>(json);
                    if (cmd != null)
                    {
                        var positioner = UnityEngine.Object.FindFirstObjectByType<AvatarPositioner>();
                        if (positioner != null)
                            positioner.MoveByPixels(cmd.dx, cmd.dy);
                    }
                    break;
                }
                case "start_push_tracking":
                {
                    var sync = UnityEngine.Object.FindFirstObjectByType<PushSyncController>();
                    if (sync != null) sync.StartTracking();
                    break;
                }
                case "stop_push_tracking":
                {
                    var sync = UnityEngine.Object.FindFirstObjectByType<PushSyncController>();
                    if (sync != null) sync.StopTracking();
                    break;
                }
                case "set_topmost":
                {
                    // The full message is logged here, in addition to the truncated copy logged
                    // before the switch.
                    Debug.Log($"[MessageRouter] set_topmost received: {json}");
                    var cmd = WSMessageParser.ParsePayload<TopmostPayload>(json);
                    if (cmd != null)
                    {
                        var winSetup = UnityEngine.Object.FindFirstObjectByType<Window.WindowSetup>();
                        Debug.Log($"[MessageRouter] set_topmost: topmost={cmd.topmost}, WindowSetup={winSetup != null}");
                        if (winSetup != null) winSetup.SetTopmost(cmd.topmost);
                    }
                    break;
                }
                case "set_visible":
                {
                    var cmd = WSMessageParser.ParsePayload<VisiblePayload>(json);
                    if (cmd != null)
                    {
                        // Visibility is set directly on the UniWindowController, not through
                        // WindowSetup.
                        var uwc = UnityEngine.Object.FindFirstObjectByType<Kirurobo.UniWindowController>();
                        if (uwc != null)
                        {
                            if (cmd.visible)
                            {
                                // Restore: center the window on screen
                                var res = Screen.currentResolution;
                                // Centers the window on the current display. For example, a
                                // 1920x1080 display with an 800x600 window gives a position of
                                // (560, 240).
                                float wx = (res.width - UnityEngine.Screen.width) / 2f;
                                float wy = (res.height - UnityEngine.Screen.height) / 2f;
                                uwc.windowPosition = new UnityEngine.Vector2(wx, wy);
                                // Restoring also forces transparency and topmost back on, which
                                // overrides an earlier set_topmost false.
                                uwc.isTransparent = true;
                                uwc.isTopmost = true;
                            }
                            else
                            {
                                // Hide by moving off-screen only (don't resize)
                                uwc.windowPosition = new UnityEngine.Vector2(-9999, -9999);
                            }
                        }
                    }
                    break;
                }

                case "list_blendshapes":
                    if (executor != null)
                    {
                        // The names only go to the Unity log; no reply is sent back over the
                        // connection.
                        string[] bsNames = executor.GetBlendShapeNames();
                        Debug.Log("[BlendShapes] " + string.Join(", ", bsNames));
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true only when path resolves inside folder. GetFullPath resolves ".." segments,
        /// so "Animations/../x.json" resolves outside the folder and is rejected. A separator is
        /// appended to the root so that a sibling like "Animations2/a.json" does not pass a plain
        /// prefix test against "Animations". The comparison ignores case, and any exception from
        /// path resolution yields false.
        /// </summary>
        private static bool IsUnderFolder(string folder, string path)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(folder)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                    + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // Payload types
    [Serializable] public class VisiblePayload { public bool visible; }
    /// <summary>
    /// Each payload class holds only public fields named in the snake_case style that the router
    /// reads, such as rel_x or y_degrees.
    /// </summary>
    [Serializable] public class BlendShapeCommand { public string name; public float weight; }
    [Serializable] public class VrmExpressionCommand { public string name; public float weight; }
    [Serializable] public class BoneCommand { public string name; public float x, y, z; }
    [Serializable] public class CameraCommand { public float distance, angle, height, fov; }
    [Serializable] public class CameraPresetCommand { public string preset; }
    /// <summary>
    /// Every field is nullable, so a value that is absent can stay null instead of becoming 0.
    /// </summary>
    [Serializable] public class CameraSmoothCommand { public float? distance, height, angle, fov, speed; }
    [Serializable] public class KeyframePayload { public string animation; }
    /// <summary>
    /// loop is a plain on/off flag and loops is a count. HandleMessage treats -1 as endless and
    /// turns loop true with loops 0 into -1.
    /// </summary>
    [Serializable] public class AnimFilePayload { public string name; public bool loop; public int loops; }
    [Serializable] public class FacingPayload { public float y_degrees; }
    [Serializable] public class TopmostPayload { public bool topmost; }
    /// <summary>
    /// Named avatar_scale here, whereas the other positioning payloads use scale.
    /// </summary>
    [Serializable] public class AvatarOnWindowCommand { public float rel_x, rel_y, rel_w, rel_h, avatar_scale; }
    [Serializable] public class MoveByPixelsPayload { public float dx, dy; }
    [Serializable] public class AvatarScreenPosCommand { public float rel_x, rel_y, scale; }
    [Serializable] public class AvatarBesideWindowCommand { public float rel_x, rel_y, rel_w, rel_h; public string side; }
}

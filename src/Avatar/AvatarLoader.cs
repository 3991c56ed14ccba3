/*
 * Loads a VRM avatar from a file or a byte array, replaces any avatar already shown, and wires the
 * new model into the scene. LoadVRM resolves a path against several StreamingAssets folders, reads
 * the file and passes the bytes to LoadVRMFromBytes. That method parses the model, parents it,
 * adds an Animator and a capsule collider, and then either rebuilds or re-initializes the
 * animation components on this GameObject. Camera, positioner, gesture and drag components are
 * then told about the new model. The result goes out through the WebSocket client as an
 * avatar_loaded or avatar_load_failed message, and the model is held in currentAvatar until
 * ClearAvatar or the next load destroys it.
 */
using System;
using System.Threading.Tasks;
using UniVRM10;
using UnityEngine;

namespace DigitalHuman.Avatar
{
    public class AvatarLoader : MonoBehaviour
    {
        /// <summary>
        /// Parent for the loaded model; when unassigned, the model is placed at the scene root.
        /// </summary>
        [SerializeField] private Transform avatarParent;
        /// <summary>
        /// Assigned to the model's Animator after each load; when unassigned, the Animator's
        /// controller is not touched.
        /// </summary>
        [SerializeField] private RuntimeAnimatorController animatorController;
        /// <summary>
        /// Root GameObject of the model on screen; null before the first load and after
        /// ClearAvatar.
        /// </summary>
        private GameObject currentAvatar;

        void Start()
        {
            Debug.Log("[AvatarLoader] Ready. Waiting for load_avatar from Electron.");
        }

        /// <summary>
        /// Load a VRM model from file path (absolute or relative to StreamingAssets).
        /// Called via WebSocket from the Electron side.
        /// </summary>
        public async Task LoadVRM(string path)
        {
            // A path that does not exist as given is retried relative to Models, S3 and the
            // StreamingAssets root, in that order, and the first existing match wins; for example,
            // a.vrm becomes StreamingAssets/Models/a.vrm if that file exists.
            if (!System.IO.File.Exists(path))
            {
                string[] searchDirs = {
                    System.IO.Path.Combine(Application.streamingAssetsPath, "Models"),
                    System.IO.Path.Combine(Application.streamingAssetsPath, "S3"),
                    Application.streamingAssetsPath,
                };
                bool found = false;
                foreach (var dir in searchDirs)
                {
                    var full = System.IO.Path.Combine(dir, path);
                    if (System.IO.File.Exists(full))
                    {
                        path = full;
                        found = true;
                        break;
                    }
                }
                // The logged path is the original argument here, because path is reassigned only
                // on a match.
                if (!found)
                {
                    Debug.LogError("[AvatarLoader] VRM file not found: " + path);
                    NotifyLoadResult(false, "File not found");
                    return;
                }
            }
            Debug.Log("[AvatarLoader] Loading VRM from file: " + path);
            // The whole file is read synchronously before parsing starts.
            var bytes = System.IO.File.ReadAllBytes(path);
            await LoadVRMFromBytes(bytes);
        }

        /// <summary>
        /// Clear the current avatar.
        /// </summary>
        public void ClearAvatar()
        {
            if (currentAvatar != null)
            {
                Destroy(currentAvatar);
                currentAvatar = null;
                Debug.Log("[AvatarLoader] Avatar cleared");
            }
        }

        public async Task LoadVRMFromBytes(byte[] vrmBytes)
        {
            Debug.Log($"[AvatarLoader] Loading VRM from memory ({vrmBytes.Length} bytes)");

            // Captured before the await so the code after loading knows whether the per-model
            // components on this GameObject must be rebuilt (swap) or just initialized (first
            // load).
            bool isModelSwap = currentAvatar != null;
            if (currentAvatar != null)
            {
                // Unity defers Destroy to the end of the frame, and currentAvatar is not cleared
                // here; the later null check relies on Unity's overloaded equality reporting a
                // destroyed object as null.
                Destroy(currentAvatar);
            }

            try
            {
                // Parses the bytes, accepting VRM 0.x as well as 1.0, generates a control rig,
                // builds URP materials and shows the meshes.
                var instance = await Vrm10.LoadBytesAsync(
                    vrmBytes,
                    canLoadVrm0X: true,
                    ControlRigGenerationOption.Generate,
                    showMeshes: true,
                    materialGenerator: new UniVRM10.UrpVrm10MaterialDescriptorGenerator());

                // A null instance and a thrown exception both end the load early with an
                // avatar_load_failed message, so nothing after this try block runs for them.
                if (instance == null)
                {
                    Debug.LogError("[AvatarLoader] Failed to load VRM: instance is null");
                    NotifyLoadResult(false, "Instance is null");
                    return;
                }
                // A model from a load that finished while this one awaited is replaced too.
                if (currentAvatar != null) Destroy(currentAvatar);
                currentAvatar = instance.gameObject;
            }
            catch (System.Exception ex)
            {
                // The exception type, message, stack and any inner exception are logged, but only
                // the message is sent to the client.
                Debug.LogError($"[AvatarLoader] VRM load exception: {ex.GetType().Name}: {ex.Message}");
                Debug.LogError($"[AvatarLoader] Stack: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Debug.LogError($"[AvatarLoader] Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}");
                }
                NotifyLoadResult(false, ex.Message);
                return;
            }

            // worldPositionStays is false, so the model keeps its local transform under the new
            // parent; its origin is then placed on the parent's origin.
            currentAvatar.transform.SetParent(avatarParent != null ? avatarParent : null, false);
            currentAvatar.transform.localPosition = Vector3.zero;

            // An Animator is added only if the model lacks one, because IdleAnimator,
            // DanceController and GestureController all take their Animator from the model root.
            var animator = currentAvatar.GetComponent<Animator>();
            if (animator == null)
                animator = currentAvatar.AddComponent<Animator>();
            if (animatorController != null)
                animator.runtimeAnimatorController = animatorController;

            // A new capsule is added to each loaded model: a centre of 0.85 and a height of 1.7
            // span y = 0 to 1.7 in the model's local space, with radius 0.25.
            var capsule = currentAvatar.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0, 0.85f, 0);
            capsule.radius = 0.25f;
            capsule.height = 1.7f;

            // Blendshape names are logged, index by index, for meshes with more than five of them;
            // renderers without a shared mesh are skipped.
            var renderers = currentAvatar.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var r in renderers)
            {
                if (r.sharedMesh == null) continue;
                int bsCount = r.sharedMesh.blendShapeCount;
                if (bsCount > 5)
                {
                    Debug.Log($"[AvatarLoader] Mesh '{r.name}' has {bsCount} blendshapes:");
                    for (int i = 0; i < bsCount; i++)
                        Debug.Log($"  [{i}] {r.sharedMesh.GetBlendShapeName(i)}");
                }
            }

            Debug.Log("[AvatarLoader] Avatar loaded successfully (with collider)");

            // On a swap, the per-model components on this GameObject are destroyed and added again
            // so none keeps bone references from the old model; VrmaPlayer gets Reinitialize
            // before its Destroy.
            if (isModelSwap)
            {
                var oldIdle = GetComponent<IdleAnimator>();
                if (oldIdle != null) Destroy(oldIdle);
                var oldMuscle = GetComponent<Core.MuscleAnimPlayer>();
                if (oldMuscle != null) Destroy(oldMuscle);
                var oldRemote = GetComponent<Core.RemoteExecutor>();
                if (oldRemote != null) Destroy(oldRemote);
                var oldVrma = GetComponent<Core.VrmaPlayer>();
                if (oldVrma != null)
                {
                    oldVrma.Reinitialize();
                    Destroy(oldVrma);
                }

                // Destroy is deferred, so the method yields before adding new components of the
                // same types.
                await Task.Yield();

                var newIdle = gameObject.AddComponent<IdleAnimator>();
                // Bones may not be ready yet, so the method yields once more and retries; if that
                // also fails, the component's own Update keeps trying.
                if (!newIdle.EnsureInitialized())
                {
                    await Task.Yield();
                    newIdle.EnsureInitialized();
                }
                gameObject.AddComponent<Core.MuscleAnimPlayer>();
                gameObject.AddComponent<Core.RemoteExecutor>();
                gameObject.AddComponent<Core.VrmaPlayer>();

                Debug.Log("[AvatarLoader] Components recreated for model swap");
            }
            else
            {
                // On a first load, the existing IdleAnimator is kept rather than recreated; after
                // one yield it is enabled and initialized.
                await Task.Yield();

                var idle = GetComponent<IdleAnimator>();
                if (idle != null)
                {
                    idle.enabled = true;
                    idle.EnsureInitialized();
                }
                Debug.Log("[AvatarLoader] First load — IdleAnimator ensured initialized after Start-yield");
            }

            // After the animation components are in place, the listeners are notified in this
            // order, and each is skipped when absent.
            var cameraController = GetComponent<DigitalHuman.CameraControl.SmartCameraController>();
            if (cameraController != null)
                cameraController.OnModelChanged();

            var avatarPositioner = GetComponent<Core.AvatarPositioner>();
            if (avatarPositioner != null)
                avatarPositioner.OnModelChanged();

            var gestureController = GetComponent<GestureController>();
            if (gestureController != null)
                gestureController.OnAvatarLoaded(currentAvatar);

            // The drag controller is searched scene-wide; DropToGround runs about 0.1 s later
            // without being awaited, so the success message below is not held back.
            var dragController = FindFirstObjectByType<DigitalHuman.Interaction.AvatarDragController>();
            if (dragController != null)
            {
                _ = DropAfterDelay(dragController, 0.1f);
            }

            NotifyLoadResult(true);
        }

        private async Task DropAfterDelay(DigitalHuman.Interaction.AvatarDragController dragController, float seconds)
        {
            // Converts seconds to whole milliseconds, so 0.1 becomes 100.
            await Task.Delay((int)(seconds * 1000));
            dragController.DropToGround();
            Debug.Log("[AvatarLoader] Triggered drop to ground after load");
        }

        private void NotifyLoadResult(bool success, string error = "")
        {
            // Reporting is skipped without notice when no WebSocketClient exists or it is not
            // connected; ts is sent as 0.
            var ws = FindFirstObjectByType<DigitalHuman.Network.WebSocketClient>();
            if (ws == null || !ws.IsConnected) return;

            if (success)
                ws.SendRaw("{\"type\":\"avatar_loaded\",\"payload\":{},\"ts\":0}");
            else
                ws.SendRaw($"{{\"type\":\"avatar_load_failed\",\"payload\":{{\"error\":\"{EscapeJson(error)}\"}},\"ts\":0}}");
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes, newlines and carriage
        /// returns are not doubled; for example, a"b becomes a\"b. Null or empty input gives an
        /// empty string.
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }
    }
}

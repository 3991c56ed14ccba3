// The start: builds the scene that the Unity scene file would hold, sets the [SerializeField]
// references as Unity's loader does, then runs the engine stand-in's frame loop.
using System.Reflection;
using DigitalHuman.App;
using DigitalHuman.Avatar;
using DigitalHuman.CameraControl;
using DigitalHuman.Core;
using DigitalHuman.Interaction;
using DigitalHuman.Network;
using DigitalHuman.Window;
using Kirurobo;
using UnityEngine;

namespace DigitalHuman.Start
{
    public static class Scene
    {
        public static void Main()
        {
            // Build runs first so that every component and every reference wired below exists
            // before Player.Run starts.
            Build();
            Player.Run();
        }

        public static void Build()
        {
            // MainCamera is the tag that Unity's Camera.main looks for, so a lookup of the main
            // camera finds this object.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<MouseCameraControl>();
            camera.AddComponent<IdleCameraController>();

            var app = new GameObject("App");
            // Only components whose references are wired below are kept in locals; the ones added
            // without a local get nothing set here.
            var webSocketClient = app.AddComponent<WebSocketClient>();
            var bootstrap = app.AddComponent<AppBootstrap>();
            app.AddComponent<ProactiveGreeting>();

            var avatar = new GameObject("Avatar");
            var audioSource = avatar.AddComponent<AudioSource>();
            var avatarLoader = avatar.AddComponent<AvatarLoader>();
            var lipSyncController = avatar.AddComponent<LipSyncController>();
            var expressionController = avatar.AddComponent<ExpressionController>();
            var gestureController = avatar.AddComponent<GestureController>();
            var idleAnimator = avatar.AddComponent<IdleAnimator>();
            avatar.AddComponent<DanceController>();
            avatar.AddComponent<PointController>();
            avatar.AddComponent<MuscleAnimPlayer>();
            avatar.AddComponent<RemoteExecutor>();
            avatar.AddComponent<VrmaPlayer>();
            avatar.AddComponent<AvatarPositioner>();
            avatar.AddComponent<SmartCameraController>();
            avatar.AddComponent<PushSyncController>();
            avatar.AddComponent<AvatarDragController>();
            avatar.AddComponent<ClickReaction>();
            var emotionParticles = avatar.AddComponent<EmotionParticles>();
            var avatarController = avatar.AddComponent<AvatarController>();

            // These Set calls write independent fields, so their order among themselves does not
            // matter; they only have to come after the AddComponent calls that create the values.
            Set(bootstrap, "webSocketClient", webSocketClient);
            Set(bootstrap, "avatarController", avatarController);
            // The animator controller is an engine asset that is not here, so it stays empty.
            Set(avatarLoader, "avatarParent", avatar.transform);
            // Lip sync gets the same AudioSource that the avatar controller gets below, so both
            // work on one source.
            Set(lipSyncController, "audioSource", audioSource);
            Set(avatarController, "avatarLoader", avatarLoader);
            Set(avatarController, "lipSyncController", lipSyncController);
            Set(avatarController, "expressionController", expressionController);
            Set(avatarController, "gestureController", gestureController);
            Set(avatarController, "audioSource", audioSource);
            Set(avatarController, "idleAnimator", idleAnimator);
            Set(avatarController, "emotionParticles", emotionParticles);

            // None of the window components is wired by Set.
            var window = new GameObject("Window");
            window.AddComponent<UniWindowController>();
            window.AddComponent<UniWindowMoveHandle>();
            window.AddComponent<WindowSetup>();
            window.AddComponent<DesktopPet>();
            window.AddComponent<DragHandler>();
        }

        /// <summary>
        /// Writes value into the named non-public instance field of target through reflection, the
        /// way the scene loader fills [SerializeField] fields.
        /// </summary>
        private static void Set(Component target, string field, object value)
        {
            // With these flags GetField finds private and protected fields declared on the
            // component's runtime type, but not private fields of a base class; a name that is not
            // found gives null, so SetValue throws NullReferenceException, and a value of the
            // wrong type makes SetValue throw ArgumentException.
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}

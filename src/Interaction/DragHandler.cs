/*
 * On its first Update, creates an EventSystem with an Input System UI module if the scene has
 * none. It also adds a PhysicsRaycaster to the main camera if missing, so pointer events can reach
 * 3D colliders. eventSystemReady keeps this setup to a single pass.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Kirurobo;

namespace DigitalHuman.Interaction
{
public class DragHandler : MonoBehaviour
{
    private void Update()
    {
        if (!eventSystemReady)
        {
            // Ensure EventSystem exists
            if (Object.FindFirstObjectByType<EventSystem>() == null)
            {
                var go = new GameObject("EventSystem");
                go.AddComponent<EventSystem>();
                go.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }

            // Ensure Physics Raycaster on camera (needed for 3D object raycast hits with EventSystem)
            var cam = Camera.main;
            if (cam != null && cam.GetComponent<PhysicsRaycaster>() == null)
            {
                cam.gameObject.AddComponent<PhysicsRaycaster>();
            }

            eventSystemReady = true;
        }

        handleAttached = true;
    }

    private bool eventSystemReady;
    private bool handleAttached;
}
}

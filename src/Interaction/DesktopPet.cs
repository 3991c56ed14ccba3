using UnityEngine;
using Kirurobo;

namespace DigitalHuman.Interaction
{
/// <summary>
/// Desktop pet state: holds a home position and can pick roaming targets around it.
/// </summary>
public class DesktopPet : MonoBehaviour
{
    /// <summary>
    /// With this value and an empty Update, roaming never starts.
    /// </summary>
    [SerializeField] private float idleBeforeRoam = 999999f; // disabled — window stays fixed
    [SerializeField] private float moveSpeed = 80f;
    [SerializeField] private float pauseTime = 5f;          // idle seconds between moves
    [SerializeField] private float moveRange = 200f;

    private Kirurobo.UniWindowController uwc;
    private Kirurobo.UniWindowMoveHandle moveHandle;

    private float idleTimer = 0f;
    private float pauseTimer = 0f;
    private Vector2 targetPos;
    private Vector2 homePos = Vector2.zero; // anchor for roaming range
    private bool isRoaming = false;
    private bool hasHome = false;

    private bool isMoving = false;
    public bool IsMoving => isMoving;

    /// <summary>Set once on pet mode enter — stays fixed while pet is on.</summary>
    public void SetHome(Vector2 pos) { homePos = pos; hasHome = true; }

    void Start()
    {
        uwc = FindFirstObjectByType<UniWindowController>();
    }

    void Update() { }

    private void PickNewTarget()
    {
        float dx = UnityEngine.Random.Range(-moveRange, moveRange);
        // Vertical spread is half the horizontal one, so 200 gives ±200 by ±100 pixels.
        float dy = UnityEngine.Random.Range(-moveRange / 2, moveRange / 2); // less vertical range
        targetPos = homePos + new Vector2(dx, dy);
        // Clamp to screen bounds
        var res = Screen.currentResolution;
        // Range keeps the window fully on screen; if the window is larger than the screen, Clamp's
        // max falls below zero.
        targetPos.x = Mathf.Clamp(targetPos.x, 0, res.width - Screen.width);
        targetPos.y = Mathf.Clamp(targetPos.y, 0, res.height - Screen.height);
        isMoving = true;
    }
}
}

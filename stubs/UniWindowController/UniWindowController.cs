// Stand-in for the window controller package (namespace Kirurobo): the player's window as plain
// state. There is no real window here.
using UnityEngine;

namespace Kirurobo
{
    public class UniWindowController : MonoBehaviour
    {
        public Vector2 windowPosition { get; set; }
        public bool isTransparent { get; set; }
        public bool isTopmost { get; set; }
    }

    /// <summary>Lets the user drag the window by its content; plain here.</summary>
    public class UniWindowMoveHandle : MonoBehaviour
    {
    }
}

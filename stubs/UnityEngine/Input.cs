// Stand-in for the Unity engine's legacy Input class. A host or a test presses keys and mouse buttons for the
// next frame (Input.Press, Hold, Release, MoveMouse, Scroll); GetKey, GetKeyDown and GetKeyUp read them during
// that frame, and the InputSystem stand-in reads the same state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> queuedDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> queuedUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> taps = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> queuedTaps = new HashSet<KeyCode>();
        private static Vector2 queuedScroll, queuedDelta;

        /// <summary>Presses the key on the next frame and lets it go on the one after.</summary>
        public static void Press(KeyCode key) { queuedDown.Add(key); queuedTaps.Add(key); }
        /// <summary>Holds the key down from the next frame until <see cref="Release"/>.</summary>
        public static void Hold(KeyCode key) => queuedDown.Add(key);
        public static void Release(KeyCode key) => queuedUp.Add(key);
        /// <summary>Moves the pointer to a screen position on the next frame, with the move as its delta.</summary>
        public static void MoveMouse(Vector2 to) { queuedDelta += to - (Vector2)mousePosition; nextPosition = to; }
        public static void Scroll(float amount) => queuedScroll += new Vector2(0, amount);
        private static Vector2? nextPosition;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static Vector2 mouseDelta { get; private set; }
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        /// <summary>
        /// In this stub this is always empty, unlike Unity, which gives the characters typed during
        /// the frame.
        /// </summary>
        public static string inputString => "";
        public static bool mousePresent => true;
        public static IMECompositionMode imeCompositionMode { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        /// <summary>
        /// In this stub, a name that matches no key becomes KeyCode.None and reads as false, unlike
        /// Unity, which throws an ArgumentException for an unknown key name.
        /// </summary>
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// In this stub, any other axis name gives 0, including ones Unity's default input setup
        /// defines, such as "Horizontal"; Unity throws an ArgumentException for an axis that is not
        /// set up.
        /// </summary>
        public static float GetAxis(string axis) => axis switch
        {
            "Mouse ScrollWheel" => mouseScrollDelta.y / 10f,
            "Mouse X" => mouseDelta.x,
            "Mouse Y" => mouseDelta.y,
            _ => 0f,
        };
        public static float GetAxisRaw(string axis) => GetAxis(axis);

        private static KeyCode Parse(string name)
        {
            string n = (name ?? "").Replace(" ", "");
            if (n.Length == 1 && char.IsDigit(n[0])) n = "Alpha" + n;
            return System.Enum.TryParse(n, true, out KeyCode k) ? k : KeyCode.None;
        }

        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode k in taps) queuedUp.Add(k);
            taps.Clear();
            foreach (KeyCode k in queuedUp) if (held.Remove(k)) up.Add(k);
            foreach (KeyCode k in queuedDown) if (held.Add(k)) down.Add(k);
            taps.UnionWith(queuedTaps);
            queuedUp.Clear();
            queuedDown.Clear();
            queuedTaps.Clear();
            mouseScrollDelta = queuedScroll;
            mouseDelta = queuedDelta;
            queuedScroll = Vector2.zero;
            queuedDelta = Vector2.zero;
            if (nextPosition.HasValue) mousePosition = nextPosition.Value;
            nextPosition = null;
        }

        internal static void Reset()
        {
            held.Clear(); down.Clear(); up.Clear(); queuedDown.Clear(); queuedUp.Clear(); taps.Clear(); queuedTaps.Clear();
            queuedScroll = queuedDelta = Vector2.zero;
            mouseScrollDelta = mouseDelta = Vector2.zero;
        }
    }

    public enum IMECompositionMode { Auto, On, Off }
}

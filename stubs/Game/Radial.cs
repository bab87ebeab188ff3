// Stand-in for the game's radial wheel (Valheim.UI.RadialBase): the wheel the OpenRadial button (G) opens,
// kept shut while the player is placing with a building tool.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valheim.UI
{
    public class RadialBase : MonoBehaviour
    {
        public static RadialBase instance;
        public bool m_open;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Whether a building tool in hand keeps the wheel shut.</summary>
        public bool InRadialBlockingPlaceMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { Player player = Player.m_localPlayer; return player != null && player.InPlaceMode(); }
        }

        private void Update()
        {
            if (ZInput.GetButtonDown("OpenRadial")) m_open = !m_open && !InRadialBlockingPlaceMode;
            if (Input.GetKeyDown(KeyCode.Escape)) m_open = false;
        }
    }
}

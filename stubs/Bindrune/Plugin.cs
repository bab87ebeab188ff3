// A plain stand-in for Bindrune, another mod that uses Insert: its plug-in, by the id Spare Keys looks for, and its
// window, which Insert opens and closes. The key is read in its code, with no setting, as Spare Keys' code scan
// finds such keys; the window's contents aren't made.
using BepInEx;
using UnityEngine;

namespace Bindrune
{
    [BepInPlugin("isimp.Bindrune", "Bindrune", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Whether its window is open.</summary>
        public static bool WindowOpen { get; private set; }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Insert)) WindowOpen = !WindowOpen;
        }
    }
}

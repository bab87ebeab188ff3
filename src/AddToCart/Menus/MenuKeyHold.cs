using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace AddToCart.Menus
{
    // Holds the keys while a menu field wants the keyboard, and lets go one
    // frame after it stops wanting it.
    internal sealed class MenuKeyHold
    {
        private readonly System.Action<bool> block;
        private int letGo = -1;

        internal MenuKeyHold(System.Action<bool> block) { this.block = block; }

        internal bool Holding { get; private set; }

        // Call once a frame, with whether the box wants the keyboard.
        internal void Tick(bool wants, int frame)
        {
            if (wants)
            {
                letGo = -1;
                if (!Holding)
                {
                    Holding = true;
                    block(true);
                }
            }
            else if (Holding)
            {
                if (letGo < 0) { letGo = frame; }
                else if (frame > letGo) { Release(); }
            }
        }

        /// <summary>
        /// Safe to call when not holding; block(false) only runs if it was holding.
        /// </summary>
        internal void Release()
        {
            letGo = -1;
            if (Holding)
            {
                Holding = false;
                block(false);
            }
        }
    }
}

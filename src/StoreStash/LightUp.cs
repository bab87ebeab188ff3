using System.Collections.Generic;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// A short glow on a chest, so you can see which chest was reached: its colour and emission are
    /// set through the game's MaterialMan and reset when the glow ends.
    /// </summary>
    internal static class LightUp
    {
        internal const float For = 2f;

        /// <summary>
        /// Keyed by game object, so lighting a chest again only pushes its end time back.
        /// </summary>
        private static readonly Dictionary<GameObject, float> Lit = new Dictionary<GameObject, float>();

        internal static void Light(Container chest)
        {
            if (Settings.LightUp.Value) Glow(chest);
        }

        internal static void Glow(Container chest)
        {
            if (chest == null || MaterialMan.instance == null) return;

            var shown = chest.gameObject;
            // Tinted in the configured colour, with a weaker emission of the same colour.
            Color light = Settings.LightUpColor.Value;
            // Emission is 0.4 of the colour, so the chest glows without washing out to white.
            MaterialMan.instance.SetValue(shown, ShaderProps._EmissionColor, light * 0.4f);
            MaterialMan.instance.SetValue(shown, ShaderProps._Color, light);
            Lit[shown] = Time.time + For;
        }

        internal static void Update()
        {
            if (Lit.Count == 0) return;

            List<GameObject> done = null;
            foreach (var shown in Lit)
                if (shown.Key == null || Time.time > shown.Value || !Module.IsOn)
                    (done = done ?? new List<GameObject>()).Add(shown.Key);

            if (done != null)
                foreach (var chest in done)
                {
                    PutOut(chest);
                    Lit.Remove(chest);
                }
        }

        internal static void PutOutAll()
        {
            foreach (var chest in Lit.Keys)
                PutOut(chest);
            Lit.Clear();
        }

        // Resetting both values gives the chest back its own colour and emission.
        private static void PutOut(GameObject shown)
        {
            if (shown == null || MaterialMan.instance == null) return;

            MaterialMan.instance.ResetValue(shown, ShaderProps._Color);
            MaterialMan.instance.ResetValue(shown, ShaderProps._EmissionColor);
        }
    }
}

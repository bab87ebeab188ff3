using System.Collections.Generic;
using UnityEngine;

namespace TopperUpper
{
    /// <summary>
    /// Lights the chests a station takes from and puts into, while it is being linked
    /// or looked at.
    /// </summary>
    static internal class Glow
    {
        /// <summary>
        /// What is lit right now, with what it was given - cleaned together with the
        /// rest, so that a chest collected while they were still shown does not keep
        /// what it was given.
        /// </summary>
        private static readonly Dictionary<GameObject, Color> Lit = new Dictionary<GameObject, Color>();

        /// <summary>
        /// What ought to be alight right now, with the colour each is to keep.
        /// </summary>
        private static readonly Dictionary<GameObject, Color> Wanted
            = new Dictionary<GameObject, Color>();

        /// <summary>
        /// What the station being shown was resolved to, kept between frames so that a
        /// chest taken away since must not keep its colour only because a look has not
        /// been made since: refreshed now and again, and with everything else every time.
        /// </summary>
        private static Fed shownFor;
        /// <summary>
        /// Together with shownFor, this limits re-resolving links to at most once every 0.25
        /// seconds for the same station.
        /// </summary>
        private static float resolvedAt;
        private static readonly Dictionary<GameObject, Color> Remembered
            = new Dictionary<GameObject, Color>();

        internal static void Update()
        {
            Wanted.Clear();

            // What is shown: the station being linked, or else the one he looks at unless
            // it is a light; nothing with the module or the glow off.
            Fed shown = Module.IsOn && Settings.Glow.Value ? Shown() : null;

            if (shown != null)
            {
                // Resolved afresh once in a while rather than every frame, and at once
                // whenever the station itself is not what was shown.
                if (shown != shownFor || Time.time - resolvedAt > 0.25f)
                {
                    shownFor   = shown;
                    resolvedAt = Time.time;
                    Links.Resolve(shown, out List<Container> inputs, out List<Container> outputs);
                    Remembered.Clear();
                    foreach (Container chest in inputs)
                    {
                        Remembered[chest.gameObject] = Settings.InputColour.Value;
                    }
                    foreach (Container chest in outputs)
                    {
                        // A chest in both lists is overwritten with the shared colour, so the
                        // input colour it was given first does not stay.
                        Remembered[chest.gameObject]
                            = inputs.Contains(chest) ? Settings.BothColour.Value
                                                     : Settings.OutputColour.Value;
                    }
                }
                foreach (KeyValuePair<GameObject, Color> apiece in Remembered)
                {
                    // A chest destroyed since the last resolve compares equal to null in Unity and
                    // is skipped.
                    if (apiece.Key != null) { Wanted[apiece.Key] = apiece.Value; }
                }
            }
            else
            {
                shownFor = null;
                Remembered.Clear();
            }

            // Anything lit but no longer wanted, or wanted another colour, goes out now
            // whatever is done about the lighting of what came later.
            List<GameObject> goOut = null;
            foreach (KeyValuePair<GameObject, Color> apiece in Lit)
            {
                // A destroyed chest, one no longer wanted, or one wanted in a different colour is
                // put out, so a colour change means reset first and then light again.
                if (apiece.Key == null || !Wanted.TryGetValue(apiece.Key, out Color now)
                    || now != apiece.Value)
                {
                    (goOut ?? (goOut = new List<GameObject>())).Add(apiece.Key);
                }
            }
            // Removal waits until the loop is finished because Lit cannot be changed while it is
            // being enumerated.
            if (goOut != null) { foreach (GameObject chest in goOut) { PutOut(chest); Lit.Remove(chest); } }

            foreach (KeyValuePair<GameObject, Color> want in Wanted)
            {
                if (Lit.ContainsKey(want.Key)) { continue; }
                // Without a MaterialMan the chest is not added to Lit, so lighting it is tried
                // again next frame.
                if (MaterialMan.instance == null) { continue; }
                // The emission is set to 0.4 of the colour, so a colour of (1, 0.5, 0) glows at
                // (0.4, 0.2, 0).
                MaterialMan.instance.SetValue(want.Key, ShaderProps._EmissionColor, want.Value * 0.4f, false);
                MaterialMan.instance.SetValue(want.Key, ShaderProps._Color,         want.Value, false);
                Lit[want.Key] = want.Value;
            }
        }

        private static Fed Shown()
        {
            Fed linking = Links.Linking;
            if (linking != null) { return linking; }

            Player player = Player.m_localPlayer;
            Fed pointed   = Registry.Pointed(player != null ? player.GetHoverObject() : null);
            // A station being linked is shown even when it is a light; one only pointed at is not.
            return pointed != null && !pointed.IsLight ? pointed : null;
        }

        internal static void PutOutAll()
        {
            // PutOut skips destroyed chests, so clearing everything at once never touches one that
            // is gone.
            foreach (GameObject chest in Lit.Keys) { PutOut(chest); }
            Lit.Clear();
            Remembered.Clear();
            shownFor = null;
        }

        private static void PutOut(GameObject shown)
        {
            if (shown == null || MaterialMan.instance == null) { return; }
            MaterialMan.instance.ResetValue(shown, ShaderProps._Color);
            MaterialMan.instance.ResetValue(shown, ShaderProps._EmissionColor);
        }
    }
}

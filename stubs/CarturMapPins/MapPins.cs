// Stand-in for Cartur's Map Pins, another mod that the pack finds by reflection only: its plug-in, with its own
// setting that shrinks the map's pins, and its trackers, which keep a pin on each boat, cart or tame it follows and
// move that pin along with it every frame.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CarturMapPins
{
    [BepInPlugin("com.jekkle.valheim.carturmappins", "Cartur's Map Pins", "1.0.0")]
    public class MapPins : BaseUnityPlugin
    {
        public ConfigEntry<bool> ShrinkPins;

        private void Awake() => ShrinkPins = Config.Bind("Pins", "ShrinkPins", false, "Draws the map's pins smaller as the map zooms out.");

        private void Update() => Trackers.Draw();
    }

    public static class Trackers
    {
        /// <summary>The first pin type after the game's own: the icon of a followed boat, cart or tame.</summary>
        public const Minimap.PinType TrackedIcon = (Minimap.PinType)18;

        /// <summary>The pins of the things followed, in the order they were first seen.</summary>
        public static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static readonly List<Transform> followed = new List<Transform>();

        /// <summary>Keeps a pin on <paramref name="thing"/> from now on; its position is the game's, so the pin isn't saved.</summary>
        public static Minimap.PinData Follow(Transform thing, string name)
        {
            Minimap.PinData pin = Minimap.instance.AddPin(thing.position, TrackedIcon, name, false, false);
            Pins.Add(pin);
            followed.Add(thing);
            return pin;
        }

        /// <summary>Moves each pin to where its thing is now, and has the map draw its pins again when one moved; a thing gone takes its pin with it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Draw()
        {
            Minimap map = Minimap.instance;
            bool moved = false;
            for (int i = Pins.Count - 1; i >= 0; i--)
            {
                if (followed[i] == null || map == null)
                {
                    if (map != null) map.RemovePin(Pins[i]);
                    Pins.RemoveAt(i);
                    followed.RemoveAt(i);
                    continue;
                }
                Vector3 at = followed[i].position;
                if (Pins[i].m_pos == at) continue;
                Pins[i].m_pos = at;
                moved = true;
            }
            if (moved) typeof(Minimap).GetField("m_pinUpdateRequired", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(map, true);
        }
    }
}

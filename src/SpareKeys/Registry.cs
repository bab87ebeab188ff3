using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SpareKeys
{
    // One spot where a press can land somewhere else by accident: the screen it was made on.
    internal readonly struct KeyScreen
    {
        internal readonly Where Where;
        internal readonly string Thing;   // Which thing, like "the radial menu". Empty when there is no need to tell them apart.

        internal KeyScreen(Where where, string thing = null)
        {
            Where = where;
            Thing = thing ?? string.Empty;
        }

        // Do these spots ever happen at once?
        internal static bool Meet(KeyScreen a, KeyScreen b)
        {
            // Anywhere is checked first, so it meets a screen even when Things differ.
            if (a.Where == Where.Anywhere || b.Where == Where.Anywhere)
            {
                return true;   // Anywhere meets every screen.
            }

            if (a.Where != b.Where)
            {
                return false;   // In the game, in a window, in a menu, the map... one at a time.
            }

            // On the same screen, an empty Thing acts as a wildcard and matches any other Thing.
            // Names are compared without regard to case.
            return a.Where == Where.Inventory   // Inventory is all one screen, it has no parts.
                || a.Thing.Length == 0 || b.Thing.Length == 0
                || string.Equals(a.Thing, b.Thing, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Where a press is trying to do something. One spot, or several.
    //     Inventory              -> Where = Inventory, Screens has one piece
    //     Inventory or the map   -> Screens has two
    //
    // It also keeps what you hold, and what you aim at, when the key is pressed. Without that
    // a press that does one game thing while holding a sword and another while holding a
    // tool has to be worded as just one.
    internal sealed class Place
    {
        internal readonly KeyScreen[] Screens;

        // What you are holding.
        internal readonly string[] Hand;

        // What you are pointing at.
        internal readonly string[] Target;

        internal readonly Place Else;                  // Another way it gets done. Null when there is only one.

        private static readonly string[] None = new string[0];

        internal Place(IEnumerable<KeyScreen> screens, IEnumerable<string> hand = null,
                       IEnumerable<string> target = null, Place orElse = null)
        {
            // A null or empty list of screens becomes a single Anywhere screen. Because of this
            // Screens is never empty, which Where and Thing rely on.
            var listed = screens != null ? screens.ToArray() : null;
            if (listed == null)
            {
                listed = new KeyScreen[0];
            }

            KeyScreen[] list = listed;
            Screens = list.Length != 0 ? list : new[] { new KeyScreen(Where.Anywhere) };
            Hand = Names(hand);
            Target = Names(target);
            Else = orElse;
        }

        internal Place(Where where, string thing = null, IEnumerable<string> hand = null,
                       IEnumerable<string> target = null)
            : this(new[] { new KeyScreen(where, thing) }, hand, target, null)
        {
        }

        // This key, and every other way it gets done.
        internal IEnumerable<Place> Ways
        {
            get
            {
                // Walks the Else chain starting with this Place. A cycle in the chain would never
                // end.
                for (var way = this; way != null; way = way.Else)
                {
                    yield return way;
                }
            }
        }

        // Another way it gets done, without writing the chain out by hand.
        internal Place Or(Place other)
        {
            // Rebuilds this whole chain and adds other at its end, so no existing Place is
            // changed. A null other gives back this same instance.
            return other != null ? new Place(Screens, Hand, Target, Else == null ? other : Else.Or(other)) : this;
        }
        internal static readonly Place Anywhere = new Place(Where.Anywhere, thing: null);
        internal static readonly Place World = new Place(Where.World, thing: null);

        // On the ground, not in a menu and not in a window.
        internal static readonly Place Walking = new Place(Where.World, "walking about");

        // Walking about, or in the radial menu.
        internal static readonly Place NoBuildMenu = new Place(
            new[] { new KeyScreen(Where.World, "walking about"), new KeyScreen(Where.World, "the radial menu") });
        internal static readonly Place Inventory = new Place(Where.Inventory);
        internal static readonly Place Map = new Place(Where.Map);
        internal static readonly Place Menu = new Place(Where.Menu);
        internal static readonly Place Typing = new Place(Where.Typing);

        // Out in the game, holding a build tool.
        internal static readonly Place Build = new Place(Where.World, hand: new[] { "a build tool" });

        // Riding, and not aiming at a saddle.
        internal static readonly Place Riding = new Place(Where.World, hand: new[] { "riding" }, target: new[] { "anything but a saddle" });

        internal Where Where { get { return Screens[0].Where; } }
        internal string Thing { get { return Screens[0].Thing; } }

        // Aiming is not what you hold. You can point at a chest and still have your
        // tools out, so saying only one or the other lies one way each.
        internal static Place Aim(params string[] things)
        {
            // Aiming assumes no build tool is held, so an aim never overlaps Build by hand.
            return new Place(Where.World, thing: null, hand: new[] { "anything but a build tool" }, target: things);
        }

        internal static Place Holding(params string[] tools) { return new Place(Where.World, thing: null, hand: tools); }

        /// <summary>
        /// Keeps Target and the Else chain, and swaps only what is held. Only this link changes;
        /// later links keep their own Hand.
        /// </summary>
        internal Place Holding2(params string[] tools) { return new Place(Screens, tools, Target, Else); }
        internal static Place Window(string thing) { return new Place(Where.Window, thing); }
        internal static Place OverWorld(string thing) { return new Place(Where.World, thing); }
        internal static Place OverInventory(string thing) { return new Place(Where.Inventory, thing); }

        internal Place At(params string[] things) { return new Place(Screens, Hand, things, Else); }
        internal Place With(params string[] tools) { return new Place(Screens, tools, Target, Else); }
        /// <summary>
        /// Screens already listed are not removed, so the same screen may appear twice.
        /// </summary>
        internal Place Also(params KeyScreen[] more) { return new Place(Screens.Concat(more), Hand, Target, Else); }
        internal Place Also(Where where, string thing = null) { return Also(new KeyScreen(where, thing)); }

        // True when no way of it is ever out in the game or anywhere: every screen it
        // names is a menu, typing, a window or another screen of its own.
        internal bool OnlyInMenusTypingOrWindow
        {
            get
            {
                // Any way that is out in the game or Anywhere makes this false, even when other
                // ways are all menus.
                return Ways.All(way => way.Screens.All(screen => screen.Where != Where.World && screen.Where != Where.Anywhere));
            }
        }

        // Do these two ever happen at once? And not just on the same screen: on it,
        // and holding, or aiming at, the same kind of thing.
        internal static bool Overlap(Place a, Place b)
        {
            // Two chains overlap when any way of one meets any way of the other.
            return a.Ways.Any(x => b.Ways.Any(y => WaysMeet(x, y)));
        }

        private static bool WaysMeet(Place a, Place b)
        {
            // All three must meet together within a single way. A screen match from one way with a
            // hand match from another does not count.
            return a.Screens.Any(x => b.Screens.Any(y => KeyScreen.Meet(x, y)))
                   && Whens.HandsMeet(a.Hand, b.Hand)
                   && Whens.TargetsMeet(a.Target, b.Target);
        }
        internal bool Everywhere
        {
            get
            {
                // Counts only when an Anywhere screen has no hand or target limit. Place.Anywhere
                // is true here, while an Anywhere screen with a Hand listed is not.
                return Ways.Any(way => way.Screens.Any(screen => screen.Where == Where.Anywhere)
                                       && way.Hand.Length == 0 && way.Target.Length == 0);
            }
        }

        internal string Words { get { return Whens.Words(this); } }

        // What is the same whether the key is rebound or not, so a sentence written
        // once still answers to all of them.
        internal string Signature
        {
            get
            {
                // The Where number is written next to Thing with no separator. Hand and Target are
                // already trimmed, deduplicated and sorted, so the same names given in any order
                // give one signature.
                return string.Join("/", Screens.Select(screen => (int)screen.Where + screen.Thing))
                       + "|" + string.Join("/", Hand) + "|" + string.Join("/", Target)
                       + (Else == null ? string.Empty : " or " + Else.Signature);
            }
        }
        private static string[] Names(IEnumerable<string> names)
        {
            // Blank names are dropped and the rest trimmed, deduplicated without regard to case,
            // and sorted, so order and spelling case never change a comparison. For example, "
            // Axe", "axe", "Bow" become "Axe", "Bow".
            string[] kept = names == null ? null : names.Where(name => !string.IsNullOrWhiteSpace(name))
                            .Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
            // An empty result shares the single None array, so an empty Hand or Target is never
            // null.
            return kept != null && kept.Length != 0 ? kept : None;
        }
    }

    // What a use does when its key goes down. A line after, or instead of, the key.
    internal sealed class Use
    {
        internal const string GameOwner = "valheim";
        internal const string ConsoleOwner = "console";
        internal const string PackGroup = "pack";

        internal string OwnerId;   // The id of the owner.
        internal string Owner;     // The name people see.
        internal string Group;     // Which mod bundles these.
        internal string What;      // If the mod names the thing, like an animal, this is the name
        internal Combo Combo;      // The full combo, with modifiers
        internal bool Known;
        internal UseKind Kind;
        internal bool Maybe;
        internal bool Held;
        internal bool Loose;
        internal bool OverGame;    // Said to fire as well as what the game does with the same key,
                                   // rather than instead of it. So the key is not used up, and two
                                   // things with that said are expected to overlap rather than not.
        internal string[] TakesButtons;   // Buttons the owner would take with the key, written as names
        internal string[] TakesMods;      // Modifiers the owner says it does not mind being with
        internal bool TakesExactly;       // The key does nothing else, not even with a modifier it does not name
        internal bool DebugMode;
        internal bool SwitchedOff;
        internal int Main { get { return Combo.Main; } }
        internal int[] Mods { get { return Combo.Mods; } }
        internal bool IsGame { get { return OwnerId == GameOwner; } }
        internal bool IsGamepad
        {
            get
            {
                // The combo counts as gamepad when its main key or any modifier is a gamepad key.
                // Keys the catalog does not know are treated as not gamepad.
                KeyInfo self = KeyCatalog.Get(Combo.Main);
                if (self != null && self.IsGamepad)
                {
                    return true;
                }

                foreach (int key in Combo.Mods)
                {
                    KeyInfo definition = KeyCatalog.Get(key);
                    if (definition != null && definition.IsGamepad)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        internal string Keys { get { return Combo.Text; } }

        // Said in a warning, and in the list: who it belongs to, and what it does if it
        // names a thing. The owner comes first, then the thing.
        internal string Who
        {
            // Only the owner is shown when What is null or empty, as in "Owner" rather than
            // "Owner: ".
            get { return string.IsNullOrEmpty(What) ? Owner : Owner + ": " + What; }
        }

        internal string Section = string.Empty;
        internal string Detail = string.Empty;
        /// <summary>
        /// Defaults to Anywhere, so a use with no place set overlaps every place that has no hand
        /// or target limit.
        /// </summary>
        internal Place Place = SpareKeys.Place.Anywhere;
        internal string When = string.Empty;
        internal int[] StoppedBy = Combo.NoMods;
    }
}

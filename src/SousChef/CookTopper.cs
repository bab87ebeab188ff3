/*
 * Option enums and settings structs for cooking stations, covering hover counts, list presses,
 * ejecting food and batching. Description attributes give each choice its display text, while
 * UseKind, StationKind and Cook have none.
 */
using System.ComponentModel;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using JotunnGui = Jotunn.Managers.GUIManager;

namespace SousChef {
    internal enum UseKind { Cooking, Other, Ignored }

    internal enum CountStyle {
        [Description("A number per cook state")]
        PerState,
        [Description("One number, in its most urgent state's color")]
        MostUrgent,
        [Description("One number, no colors")]
        Plain
    }

    /// <summary>
    /// AnyE covers both E and Shift + E, as its Description says.
    /// </summary>
    internal enum ListPress {
        [Description("Off")]
        Off,
        [Description("Shift + E")]
        ShiftE,
        [Description("E and Shift + E")]
        AnyE
    }

    internal enum StationKind {
        Oven,
        Spit,
        Iron,
        Foundry,
        Other
    }

    internal enum BatchKind {
        [Description("Everything in it")]
        Everything,
        [Description("Food finishing close together")]
        FinishingTogether
    }

    internal enum BurnedFood {
        [Description("Ejected too")]
        Ejected,
        [Description("Left in it")]
        Left
    }

    /// <summary>
    /// Empty comes first, so a zero or unset state reads as Empty.
    /// </summary>
    internal enum Cook {
        Empty,
        Cooking,
        Cooked,
        Burned
    }

    /// <summary>
    /// Off is zero, so an unset EjectMode is Off.
    /// </summary>
    internal enum EjectMode {
        [Description("Off")]
        Off,
        [Description("The moment each is cooked")]
        AtOnce,
        [Description("As a batch")]
        AsABatch
    }

    /// <summary>
    /// Bundles the eject settings in one value. A default one has Mode Off, Batch Everything, zero
    /// Window and Margin, and both flags false.
    /// </summary>
    internal struct EjectChoice {
        internal EjectMode Mode;
        internal bool BurnedToo;
        internal BatchKind Batch;
        internal float Window;
        internal float Margin;
        internal bool CanBurn;
    }

    /// <summary>
    /// A default HoverLook has Style PerState, ShowEmpty false and every string null.
    /// </summary>
    internal struct HoverLook {
        internal CountStyle Style;
        internal string Label;
        internal bool ShowEmpty;
        internal string CookingHex;
        internal string CookedHex;
        internal string BurnedHex;
    }

    internal enum ListStart {
        [Description("As the game's recipes use them")]
        Recipes,
        [Description("Every food")]
        Every,
        [Description("No food")]
        None
    }
}

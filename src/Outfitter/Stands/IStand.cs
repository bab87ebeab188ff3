using UnityEngine;

namespace Outfitter.Stands
{
    /// <summary>An armor stand as the stands' work sees it: its places, what each holds, its record and who may use it.</summary>
    internal interface IStand
    {
        /// <summary>What tells one stand from another, whichever object stands for it.</summary>
        object Key { get; }
        bool Valid { get; }
        bool IsOwner { get; }
        bool HasOwner { get; }
        long Owner { get; }
        void RequestOwn();
        void TakeOwnership();
        Vector3 Position { get; }
        int Places { get; }
        bool Has(int place);
        ItemDrop.ItemData Read(int place);
        void Write(int place, ItemDrop.ItemData item);
        void Clear(int place);
        /// <summary>Shows every game what a place holds now.</summary>
        void Show(int place);
        int FitFor(ItemDrop.ItemData item);
        int FitForPrefab(string prefab);
        string GetString(string key);
        long GetLong(string key);
        void SetString(string key, string value);
        void SetLong(string key, long value);
        /// <summary>Sends the stand's record to the other games now.</summary>
        void Send();
        /// <summary>Whether this player may use the stand: the ward's say, and with <paramref name="onlyBuiltByMe"/> only one he built.</summary>
        bool MayUse(bool onlyBuiltByMe, bool flash);
        int Pose { get; }
        int PoseCount { get; }
        void SetPose(int pose);
    }

    /// <summary>A loadout item a stand shows, and the place of the stand it goes in.</summary>
    internal sealed class StandPiece
    {
        internal Loadouts.LoadoutItem Item;
        internal int Place;
    }

    /// <summary>What using a stand does.</summary>
    internal enum StandAction { PutOn, HangBack }

    /// <summary>What saving to a stand takes.</summary>
    internal enum StandSaves { EverythingICarryAndWear, WhatIWear, TheCellsIPicked }

    /// <summary>Whether a new stand loadout's name is asked for.</summary>
    internal enum StandNaming { Ask, UseTheNameFilledIn }

    /// <summary>Whether saving to a stand also hangs the worn pieces on it.</summary>
    internal enum StandSaving { RecordsIt, RecordsItAndHangsMyGearNow }

    /// <summary>Where what the player wore goes when a stand's loadout goes on.</summary>
    internal enum WhatIWoreGoes { Home, OntoThisStand }

    /// <summary>What the player's stands lend, and when.</summary>
    internal enum LendWhat { AnyPieceAnyEquip, AnyPieceAtAStand, WhatTheStandShows }

    /// <summary>Which stands lend.</summary>
    internal enum LendFrom { MyLoadoutStands, AlsoStandsIBuilt }

    /// <summary>The equip mode at a stand: Outfitter's own setting, or one of its modes.</summary>
    internal enum StandMode { AsOutfittersSetting, FullyReplace, SwapGearOnly, SwapGearAndAddTheRest }

    /// <summary>Which stands may carry a loadout.</summary>
    internal enum WhichStands { AnyICanUse, OnlyOnesIBuilt }

    /// <summary>What the player may do at a stand someone else saved.</summary>
    internal enum OthersStands { LeaveThemAlone, IMayPutTheirLoadoutOn }

    /// <summary>What moving a loadout onto a stand that holds another does.</summary>
    internal enum OntoAnother { SwapThem, AskThenReplace }

    /// <summary>Which stands draw the pieces their loadout lacks.</summary>
    internal enum ShowLacks { OnMyStands, OnEveryMarkedStand, Off }
}

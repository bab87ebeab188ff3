namespace ItemStandIcons
{
    /// <summary>What the player aims at: nothing that counts, an item stand, or an armor stand.</summary>
    internal enum AimTarget { None, ItemStand, ArmorStand }

    /// <summary>Which icons aiming holds back the marks of: the player's own items, or every place's.</summary>
    internal enum AimPlaces { YourItems, EveryPlace }

    /// <summary>What aiming at a stand shows: that stand's kind of marks, only on what fits it, or every mark.</summary>
    internal enum AimMarks { ThatStandsMarks, WhatFitsIt, EveryMark }
}

/*
 * Holds one catalogue entry's data: identity, display, output count, ingredient costs, comfort and
 * quality. Kind drives the Literal and IsBuild flags, and Cost pairs an item name with an amount.
 */
using System.Collections.Generic;
using HarmonyLib;
using DrareVex.Catalogue;
using UnityEngine;

namespace AddToCart;

internal sealed class Entry
{
    internal string Key;
    internal EntryKind Kind;
    internal string Name;
    internal Sprite Icon;

    internal string PrefabName;
    internal string ItemName;

    /// <summary>
    /// Null whenever Listing is unset, since the null-conditional skips the lookup.
    /// </summary>
    internal string FavoriteKey => Listing?.FavoriteKey;
    internal bool Literal => Kind == EntryKind.Take;
    internal bool IsBuild => Kind == EntryKind.Piece;
    /// <summary>
    /// Defaults to one output per craft.
    /// </summary>
    internal int Makes = 1;
    internal readonly List<Cost> Costs = new();

    internal int Comfort;
    internal Piece.ComfortGroup ComfortGroup;
    internal int Quality;

    internal Listing Listing;
}

internal readonly struct Cost
{
    internal readonly string Item;
    internal readonly int Amount;
    internal Cost(string item, int amount) { Item = item; Amount = amount; }
}

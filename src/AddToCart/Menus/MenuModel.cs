/*
 * Plain data holders for the tool menus: a row for each listing with its index, flags and handle;
 * the filter and view settings a menu applies; a choice with its label and count; and a headed
 * section of rows.
 */
using System;
using System.Collections.Generic;
using DrareVex.Catalogue;

namespace AddToCart.Menus
{
    internal sealed class MenuRow
    {
        internal Listing Listing;
        internal int Index;
        internal bool Starred;
        internal object Handle;
        internal bool Fixed;
        internal bool CanMake = true;
    }

    internal sealed class MenuPick
    {
        internal string Biome;
        internal string Kind;
        internal bool FavoritesOnly;
        internal bool ViewChosen;

        /// <summary>
        /// A shallow copy is enough because every field is a string or a bool, so the copy shares
        /// no mutable state.
        /// </summary>
        internal MenuPick Copy() { return (MenuPick)MemberwiseClone(); }
        internal string Query = string.Empty;
        internal string Sort = "game";
        internal string Group = "none";
    }

    internal sealed class MenuChoice
    {
        internal string Value;
        internal string Label;
        internal int Count;
    }

    internal sealed class MenuSection
    {
        internal string Heading;
        internal readonly List<MenuRow> Rows = new List<MenuRow>();
    }
}

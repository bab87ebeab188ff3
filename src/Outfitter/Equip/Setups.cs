using DrareVex.Catalogue;
using DrareVex.Chests;
using System;
using System.Collections.Generic;
using static ItemDrop;

namespace Outfitter.Equip
{
    /// <summary>Reads the item picks a chest is set up with, remembering the parsed text.</summary>
    internal static class Setups
    {
        /// <summary>How many parsed texts are remembered before the memory starts over.</summary>
        private const int Kept = 512;

        /// <summary>One small list's worth of picks, or null when the text picks nothing.</summary>
        internal static ItemPicks Of(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (!Read.TryGetValue(text, out ItemPicks picks))
            {
                // When the memory is full it is emptied at once, not trimmed, so at most 512 texts
                // are kept.
                if (Read.Count >= Kept) Read.Clear();
                picks = ItemPicks.Parse(text);
                Read[text] = picks;
            }
            // Empty picks are kept in the memory too, so text that picks nothing is not parsed
            // again, but they read as null.
            return picks is { IsEmpty: false } ? picks : null;
        }

        /// <summary>How well a piece fits a chest's setup, or null when the chest has none.</summary>
        internal static Func<ItemData, int> Reading(Container chest)
        {
            ItemPicks picks = chest != null ? Of(TextOf(chest)) : null;
            if (picks == null) return null;
            // A missing item or one with no shared data fits with 0.
            return item => item?.m_shared == null ? 0 : picks.Fit(item.m_shared.m_name);
        }

        /// <summary>Parsed picks by their text.</summary>
        private static readonly Dictionary<string, ItemPicks> Read
            = new Dictionary<string, ItemPicks>(StringComparer.Ordinal);

        /// <summary>The setup text of a chest.</summary>
        internal static Func<Container, string> TextOf = ChestSetup.Read;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace UseCase
{
    /// <summary>
    /// The panel's choices as plain data: nothing here touches Unity.
    /// </summary>
    internal sealed class View
    {
        /// <summary>
        /// Settings are copied here so Lines can be built and tested without the game.
        /// </summary>
        internal bool SelfUses;
        internal bool AnythingRules;
        internal KeptLitPieces KeptLit;
        internal OtherMods OtherMods;
        internal bool SplitBuildingByTool;
        internal InsideOrder Inside;
        internal UpgradeNumber Upgrade;
        internal ProcessingNumber Processing;
        internal bool Makes;
        internal bool Station;
        internal UnknownLine Unknown;
        internal PlacesUnknownUntil Places;
        internal bool HideTamingAndBait;
        internal OutOfSeason OutOfSeason;
        internal LongLists Long;
        /// <summary>
        /// Every kind starts switched on except BallistaTargets; the array is indexed by the enum's
        /// value, so it assumes the values run from zero without gaps.
        /// </summary>
        internal readonly bool[] KindOn = ((UseKind[])Enum.GetValues(typeof(UseKind))).Select(kind => kind != UseKind.BallistaTargets).ToArray();
        internal bool Headings = true;
        internal List<UseKind> Order = ((UseKind[])Enum.GetValues(typeof(UseKind))).ToList();
        internal bool Amounts = true;
        internal bool HideUnknown = true;
        internal bool EverythingWhenTheGameShowsAll = true;
        internal string Bullet = "•";
        internal string Title = "Used In";
        internal Loose NeverList = new Loose();
        /// <summary>
        /// Used only by CapPerSection; zero or less turns the cap off.
        /// </summary>
        internal int Cap = 8;

        /// <summary>
        /// Identity by default, so names read as raw tokens until the game's localizer is set.
        /// </summary>
        internal Func<string, string> Localize = token => token;
    }

    /// <summary>One line of the panel.</summary>
    internal sealed class Row
    {
        internal string Text;
        internal bool Heading;
        internal int Stands; // an End, CapPerSection or Folded line counts every use it holds
        // A heading counts none: the uses' own lines count every use already.
        internal Row(string text, bool heading, int stands = -1) { Text = text; Heading = heading;
            // A negative count means "not given": a heading then stands for no uses and a plain
            // line for one.
            Stands = stands >= 0 ? stands : (heading ? 0 : 1); }
        public override string ToString()
        {
            return Heading ? "[" + Text + "]" : Text;
        }
    }

    internal sealed class PanelText
    {
        internal string Title = string.Empty;
        internal readonly System.Collections.Generic.List<Row> Rows = new System.Collections.Generic.List<Row>();
        // One heading and its lines per section.
        internal readonly System.Collections.Generic.List<System.ValueTuple<Row, System.Collections.Generic.List<Row>>> Sections
            = new System.Collections.Generic.List<System.ValueTuple<Row, System.Collections.Generic.List<Row>>>();
    }
}

using BepInEx.Configuration;
using UnityEngine;
using DrareVex.Catalogue;
using DrareVex.Kit;

namespace ComfortBuild
{
	// The module's settings. Any change moves Version; a change to the order of the
	// pieces or of the groups also moves OrderVersion.
	internal static class Settings
	{
		/// <summary>
		/// Whether the module runs at all; taken from the module's own settings rather than bound
		/// here.
		/// </summary>
		internal static ConfigEntry<bool> Enabled { get; private set; }

		// off: no extra tab, the game's build menu as it is.
		internal static ConfigEntry<bool> ComfortTab { get; private set; }

		// on: a piece that would add no comfort at the player's position is shown in
		// gray, and the comfort line says why.
		internal static ConfigEntry<bool> GreyOut { get; private set; }

		// How a piece that would add no comfort looks while GreyOut is on.
		internal static ConfigEntry<NothingLook> Look { get; private set; }

		// whether the comfort numbers and the gray go on the game's own tabs too.
		internal static ConfigEntry<bool> EveryTab { get; private set; }

		// which side of the build panel the comfort line sits by; Off: no line.
		internal static ConfigEntry<LineSide> Line { get; private set; }

		// on: the group list in the Comfort tab shows each group's comfort where the
		// player stands and the most it can give with the pieces the player can build.
		internal static ConfigEntry<bool> GroupValues { get; private set; }

		// On: a fire that's out counts as if it were lit, for the gray and the comfort
		// numbers.
		internal static ConfigEntry<bool> UnlitAsLit { get; private set; }

		/// <summary>
		/// The order of the pieces within each group on the Comfort tab; watched as an order
		/// setting, so a change also moves OrderVersion.
		/// </summary>
		internal static ConfigEntry<PieceOrder> Order { get; private set; }

		// The comfort groups, separated by commas: the Comfort tab's group list in this
		// order.
		internal static ConfigEntry<string> GroupOrder { get; private set; }

		/// <summary>
		/// Which corner of a piece's picture carries its comfort number.
		/// </summary>
		internal static ConfigEntry<Corner> NumberCorner { get; private set; }
		internal static ConfigEntry<Color> NumberColor { get; private set; }

		/// <summary>
		/// A light blue at full alpha; the default for NumberColor.
		/// </summary>
		internal static readonly Color DefaultNumberColor = new Color(0.55f, 0.85f, 1f, 1f);

		/// <summary>
		/// Binds every entry, then hooks each one to the version counters. Binding must come first:
		/// Watch subscribes to an entry's SettingChanged, so it needs the entry to exist.
		/// </summary>
		internal static void Bind(ModuleSettings settings)
		{
			Enabled = settings.Enabled;
			const string tab = "General";
			// The number after the label ranks the entries in the settings list, highest first.
			ComfortTab = settings.Bind(tab, nameof(ComfortTab), true,
				"Comfort tab", 90,
				"A Comfort tab in the build menu, after Favorites: only the pieces that " +
				"give comfort, with their comfort groups down the left, each piece's " +
				"comfort in a corner of its picture, and what counts where you stand. The " +
				"game's own tabs are left as they are unless \"Comfort on every tab\" is on.");
			GreyOut = settings.Bind(tab, nameof(GreyOut), true,
				"Gray out unneeded", 80,
				"Pieces that wouldn't raise your comfort where you stand are shown in " +
				"gray, with a small tick, and the comfort line beside the build panel " +
				"says why: one as good or better of the same group is already near you " +
				"(only the best of each group counts), or, for a piece with no group, " +
				"one of the same kind. The switch \"Gray Out Unneeded\" at the top of the " +
				"Comfort tab's list changes this setting too.");
			Look = settings.Bind(tab, nameof(Look), NothingLook.GreyWithTick,
				"Look of the unneeded", 75,
				"How a piece that wouldn't raise your comfort looks, with \"Gray out " +
				"unneeded\" on. GreyWithTick: its picture in gray, with the game's small " +
				"tick in its bottom corner (\"you have this covered\"). DimmedWithTick: its " +
				"picture darkened, in color, with the tick. TickOnly: only the tick. The " +
				"tick keeps it apart from the game's own look for a piece you can't afford.");
			EveryTab = settings.Bind(tab, nameof(EveryTab), false,
				"Comfort on every tab", 70,
				"Off: the comfort numbers, the gray and the comfort line beside the build " +
				"panel show on the Comfort tab only. On: on the game's own tabs too (By Usage, " +
				"By Material, Recent, Favorites).");
			Line = settings.Bind(tab, nameof(Line), LineSide.Right,
				"Comfort line", 65,
				"Where the comfort line shows: a box beside the build panel at the bottom " +
				"of the screen, saying what the piece under the pointer (or the one in " +
				"hand) would add to your comfort where you stand, and why not all of it. " +
				"Right: right of the panel (the chat window covers it while it shows). " +
				"Left: left of the panel (where some mods put a bar of their own, such as " +
				"EquipmentAndQuickSlots' quick slots). Off: no box.");
			GroupValues = settings.Bind(tab, nameof(GroupValues), true,
				"What counts, beside each group", 60,
				"On: each comfort group in the Comfort tab's list shows what it gives " +
				"where you stand and the most it can give with the pieces you can build, " +
				"as \"Chairs 2/3\".");
			UnlitAsLit = settings.Bind(tab, nameof(UnlitAsLit), false,
				"Count unlit fires as lit", 50,
				"Off: a fire that is out gives nothing, as the game counts it, so a new " +
				"fire would still add comfort. On: a fire that is out counts as if it were " +
				"lit, for the gray and the numbers (the game still counts it only while it " +
				"burns). Also the hot tub, which counts only while heated.");
			Order = settings.Bind(tab, nameof(Order), PieceOrder.Progression,
				"Order", 40,
				"The order of the pieces in each group on the Comfort tab. Progression: in " +
				"the order you unlock them, Meadows first, then the game's own order. " +
				"ComfortHighestFirst: highest comfort first. Name: A to Z. Under \"Show All\", " +
				"the groups follow one another in the list's order.");
			GroupOrder = settings.Bind(tab, nameof(GroupOrder), Taxonomy.DefaultComfortGroupLine,
				"Order of the groups", 30,
				"The comfort groups in the Comfort tab's list, separated by commas. Groups " +
				"left out go at the end in the default order; names it doesn't know are ignored. " +
				"Default: the game's own order, with Other (pieces with no group, which count " +
				"once per kind) last.");
			NumberCorner = settings.Bind(tab, nameof(NumberCorner), Corner.TopLeft,
				"Corner of the number", 20,
				"Which corner of a piece's picture shows its comfort.");
			NumberColor = settings.Bind(tab, nameof(NumberColor), DefaultNumberColor,
				"Color of the number", 10,
				"The color of the comfort number in a piece's corner, of the tick on a " +
				"piece that adds nothing, of the values beside each group and " +
				"\"Comfort here\", and of the comfort in the comfort line.");
			// Every entry moves Version on change; only Order and GroupOrder also move
			// OrderVersion, so anything keyed on OrderVersion re-sorts only when the order itself
			// changes.
			Watch(ComfortTab, false); Watch(GreyOut, false); Watch(Look, false);
			Watch(EveryTab, false); Watch(Line, false); Watch(GroupValues, false);
			Watch(UnlitAsLit, false); Watch(NumberCorner, false); Watch(NumberColor, false);
			Watch(Order, true); Watch(GroupOrder, true);
		}

		/// <summary>
		/// Moves on any change to a watched setting; something that caches what it drew can compare
		/// it with the value it last saw to know when to redraw.
		/// </summary>
		internal static int Version { get; private set; }

		// Moves only where the order of the pieces in a group or the order of the
		// groups changes.
		internal static int OrderVersion { get; private set; }

		/// <summary>
		/// Both counters only ever go up, one step per change event.
		/// </summary>
		private static void Watch<T>(ConfigEntry<T> entry, bool order) { entry.SettingChanged += (sender, args) => { Version++; if (order) OrderVersion++; }; }
	}

	// Words shared by the list of groups and the comfort line.
	internal static class Words
	{
		// The switch at the top of the Comfort tab's list.
		internal const string GreyOutSwitch = "Gray Out Unneeded";

		// A group's label, with its comfort at the player's position and the most it can
		// give with the pieces the player can build ("Chairs 2/3").
		internal static string GroupLabel(string label, int now, int most, bool values, string hex)
		{
			// With values off, or a group that nothing the player can build would fill (most is
			// 0), the label stands alone: "Chairs", not "Chairs 0/0".
			return values && most > 0
				? string.Format("{0}  <color=#{1}>{2}/{3}</color>", label, hex, now, most)
				: label;
		}

		// The tab's note on where the player stands: sheltered or not.
		internal static string Here(int level, bool sheltered, string hex)
		{
			// The level is shown either way; unsheltered, the line adds "if sheltered".
			return sheltered
				? string.Format("Comfort here: <color=#{0}>{1}</color>", hex, level)
				: string.Format("Comfort here: <color=#{0}>{1}</color> if sheltered", hex, level);
		}

		// The comfort line at the player's position. `gain` is what the piece being
		// looked at would give where the player stands now; when that is less than the
		// piece's comfort, the line names the piece near the player that is in the way
		// and what it gives, and an unlit one that would give more once lit.
		internal static string PieceLine(int comfort, string group, bool grouped,
			int gain, string inTheWay, int inTheWayGives,
			string unlit, int unlitGives, string lit, bool sheltered, string hex)
		{
			// The order of the sentences is fixed: what the piece adds, then the unlit fire, then
			// the shelter note.
			System.Text.StringBuilder line = new System.Text.StringBuilder();
			line.Append(string.Format("<color=#{0}>Comfort {1}</color> ({2}). ", hex, comfort, group));
			// A gain of the full comfort or more needs no reason. For comfort 3: gain 3 gives
			// "Adds 3 here."; gain 1 with a chair in the way gives "Adds 1 here: the chair near
			// you gives 2."
			if (gain >= comfort)
				line.Append(string.Format("Adds {0} here.", gain));
			else if (gain > 0)
				line.Append(inTheWay != null
					? string.Format("Adds {0} here: the {1} near you gives {2}.", gain, inTheWay, inTheWayGives)
					: string.Format("Adds {0} here.", gain));
			else if (!grouped)
				line.Append("Adds nothing here: one already stands near you.");
			else
				line.Append(inTheWay != null
					? string.Format("Adds nothing here: the {0} near you already gives {1}.", inTheWay, inTheWayGives)
					: "Adds nothing here.");
			// The unlit note shows only when the piece still adds something.
			if (unlit != null && gain > 0)
				line.Append(string.Format(" The {0} near you gives nothing now; {1}, it gives {2}.", unlit, lit, unlitGives));
			if (!sheltered)
				line.Append(" Not sheltered here: counted as if you were.");
			return line.ToString();
		}
	}
}

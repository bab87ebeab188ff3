/*
 * Enums for item stand settings, of which only Fit is a bit set.
 */
using System;

namespace DrareVex.ItemStands {
	internal enum ArrowKind {
		Up,
		Right,
		SideBySide,
		Stacked,
		Corner,
		Armor
	}

	internal enum BothShape {
		SideBySide,
		Stacked,
		Corner
	}

	[Flags]
	internal enum Fit {
		None = 0,
		Wall = 1,
		Flat = 2,
		/// <summary>
		/// Equals Wall | Flat, and adding Armor, bit 4, gives 7.
		/// </summary>
		Both = 3,
		Armor = 4
	}

	internal enum MarkLook {
		DrawnArrows,
		ArrowCharacters,
		Letters
	}

	internal enum MarkPlace {
		LeftMiddle,
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight,
		RightMiddle
	}

	internal enum StandCheck {
		GameCheck,
		StandListsOnly
	}
}

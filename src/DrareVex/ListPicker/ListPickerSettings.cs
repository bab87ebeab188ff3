/*
 * Enums that set what the list picker lists and how large its window and pictures are.
 */
using JotunnGui = Jotunn.Managers.GUIManager;
using UnityEngine;

namespace DrareVex.ListPicker {
	internal enum ThingKind {
		Pieces,
		Items,
		Creatures,
		ItemTypes
	}

	internal enum PickerSize {
		Small,
		Medium,
		Large
	}

	internal enum PictureSize {
		Small,
		Large
	}
}

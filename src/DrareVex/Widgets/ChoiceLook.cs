/*
 * One enum for how a choice shows: picked, pickable or off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.Widgets {
	internal enum ChoiceLook {
		Picked,
		Pickable,
		Off
	}
}

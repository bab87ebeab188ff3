/*
 * Tree tool enums for clicks, previews, parts and sizes, and a record interface keyed by int for
 * reading and writing int and float values.
 */
using System.ComponentModel;

namespace Terraformer.Trees {
	internal enum ClickAction {
		Leave,
		Disarm,
		Arm
	}

	/// <summary>
	/// The Try methods follow the Try pattern, returning a bool and handing the value back through
	/// out.
	/// </summary>
	internal interface IRecord {
		bool TryInt(int key, out int value);
		bool TryFloat(int key, out float value);
		void SetInt(int key, int value);
		void SetFloat(int key, float value);
	}

	internal enum PreviewAction {
		Clear,
		Hide,
		Show
	}

	internal enum PreviewMode {
		[Description("While held")]
		Held,
		[Description("Pressed once on, again off")]
		Toggle
	}

	internal enum TreePart {
		Preview,
		Bar,
		Grow,
		Turn
	}

	internal enum TreeSizeChoice {
		[Description("As the game picks")]
		AsTheGamePicks,
		[Description("Picked with the key")]
		PickedWithTheKey,
		[Description("The largest")]
		Largest,
		[Description("The smallest")]
		Smallest
	}
}

using UnityEngine;

namespace StoreStash;

// The quick-stack button on the inventory screen: "put what you already carry into nearby chests".
internal static class QuickStackButton {
  internal const float Size = 36f;
  internal const float SharedSize = 32f;

  /// <summary>
  /// Both buttons have to be shown for them to share the screen; the shared layout is slightly
  /// smaller and lower.
  /// </summary>
  internal static bool Shared { get { return Settings.ShowButton.Value && Settings.PersonalButton.Value; } }

  // Where it sits on its own, and where it sits when the personal button shares the screen; the player's offset is
  // added to either, and the size follows the placement.
  internal static readonly Vector2 Place = new Vector2(32f, 145f);
  internal static readonly Vector2 SharedPlace = new Vector2(32f, 162.75f);
  internal static readonly SquareButton Square = new SquareButton("StoreStash_Button", () => Icon.Sprite, Clicked, () => Settings.ShowButton.Value, Usable, () => (Shared ? SharedPlace : Place) + Settings.ButtonOffset.Value, () => Shared ? SharedSize : Size, () => "Quick stack (" + Settings.KeyText(Settings.Key.Value) + "): what you carry goes into the chests nearby" + (Settings.OnlyWhereHeld.Value ? " that already hold it" : string.Empty) + ". Your favorites stay with you.");

  // The tooltip names the key, so it is rebuilt when the key changes.
  internal static void KeyChanged() { Square.TipChanged(); }

  internal static void Update() { Square.Update(); }

  internal static void Remove() { Square.Remove(); }

  // Not while a quick stack is running, and not with a chest open unless the player allows it.
  internal static bool Usable(InventoryGui gui) {
    // No new quick stack starts while one is running.
    return !QuickStack.Running && (Settings.WithChestOpen.Value || GameHooks.OpenChest(gui) == null);
  }

  private static void Clicked() {
    // The click goes through Module.Guard, so a failure while quick stacking is handled there and
    // not left in the UI callback.
    Module.Guard("quick stacking from the button", () => QuickStack.Ask(false));
  }
}

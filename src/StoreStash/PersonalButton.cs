using UnityEngine;

namespace StoreStash;

// The personal quick-stack button on the inventory screen: "put what you carry into your personal chests nearby".
internal static class PersonalButton {
  internal static readonly Vector2 Place = new Vector2(32f, 145f);
  internal static readonly Vector2 SharedPlace = new Vector2(32f, 127.25f);
  internal static readonly SquareButton Square = new SquareButton("StoreStash_PersonalButton", () => MineIcon.Sprite, Clicked, () => Settings.PersonalButton.Value, QuickStackButton.Usable, () => (QuickStackButton.Shared ? SharedPlace : Place) + Settings.PersonalButtonOffset.Value, () => QuickStackButton.Shared ? QuickStackButton.SharedSize : QuickStackButton.Size, Tip);

  // The tooltip names the key and what goes, so it is rebuilt when either changes.
  internal static void TipChanged() { Square.TipChanged(); }

  internal static void Update() { Square.Update(); }

  internal static void Remove() { Square.Remove(); }

  private static string Tip() {
    string what = Settings.PersonalOnlyWhereHeld ? " that already hold it" : string.Empty;
    return "Personal quick stack (" + Settings.KeyText(Settings.PersonalKey.Value) + "): what you carry goes into your personal chests nearby" + what + ", and nowhere else. Your favorites stay with you.";
  }

  private static void Clicked() {
    Module.Guard("quick stacking into your chests from the button", () => QuickStack.Ask(true));
  }
}

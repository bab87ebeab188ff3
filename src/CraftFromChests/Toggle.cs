namespace CraftFromChests;

/// <summary>The key that switches the mod on and off.</summary>
internal static class Toggle
{
  /// <summary>Flips Enabled when the key is pressed, unless the player is typing, and says which it is now.</summary>
  internal static void Update()
  {
    if (Settings.ToggleKey == null || !Settings.Pressed(Settings.ToggleKey.Value)) return;
    if (LastOne.Typing() || Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible()) return;
    Settings.Enabled.Value = !Settings.Enabled.Value;
    Messages.Center(Module.Name + (Settings.Enabled.Value ? ": on, the chests nearby count" : ": off, only what you carry counts"));
  }
}

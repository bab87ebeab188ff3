/*
 * Rewrites a plant's hover text with its lock's lines, starting from the text the game has already
 * built. Text for a plant that Plants.On doesn't resolve comes back unchanged. An unlocked plant
 * gets lines only when the key hint setting is on. A locked pickable first loses the game's pick
 * line, or takes its own name when the game gave no text, and then the lines are joined on.
 */
namespace PickMeNot;

/// <summary>
/// The lock's lines in a plant's hover text. A locked pickable loses the game's own pick line.
/// </summary>
internal static class Hover
{
    /// <summary>
    /// OfPickable localizes this before removing it, so it is matched against the text as the
    /// player sees it.
    /// </summary>
    private const string GamePickLine = "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    internal static string OfPickable(Pickable pickable, string text)
    {
        if (!Plants.On(pickable.gameObject, out var target))
            return text;

        var value = Locks.Value(target.View);
        if (!LockRules.IsLocked(value))
        {
            // An empty text from an unlocked pickable stays empty, so nothing appears where the
            // game shows nothing.
            if (!string.IsNullOrEmpty(text) && Settings.ShowKeyHint.Value)
                return LockRules.Joined(text, Lines(target, value));
            return text;
        }

        var shown = string.IsNullOrEmpty(text) ? NameOf(pickable) : LockRules.Without(text, Localize(GamePickLine));
        return LockRules.Joined(shown, Lines(target, value));
    }

    internal static string OfPlant(Plant plant, string text)
    {
        if (!Plants.On(plant.gameObject, out var target))
            return text;

        var value = Locks.Value(target.View);
        if (!LockRules.IsLocked(value) && !Settings.ShowKeyHint.Value)
            return text;
        return LockRules.Joined(text, Lines(target, value));
    }

    private static string Lines(Target target, int value)
    {
        var view = target.View;
        var locked = LockRules.IsLocked(value);
        // Both checks hinge on locked, so at most one of the unlock and lock offers reaches
        // HoverLines.
        var mayUnlock = locked && KeyPress.MayUnlock(view, value, target.Position);
        var mayLock = !locked
            && Plants.Lockable(target, Settings.WhatCanBeLocked.Value)
            && LockRules.MayLock(Settings.LockOnlyWhereYouBuild.Value, Ward.MayBuildHere(target.Position));
        return LockRules.HoverLines(
            locked,
            Settings.ShowWho.Value,
            locked ? Locks.ByName(view) : string.Empty,
            locked && Locks.ByMe(view),
            mayUnlock,
            Settings.ShowKeyHint.Value,
            mayLock,
            Settings.KeyText());
    }

    /// <summary>
    /// The plant's name where the game shows no hover text of its own: its override name, else the name of the item it drops.
    /// </summary>
    private static string NameOf(Pickable pickable)
    {
        var name = pickable.m_overrideName;
        if (string.IsNullOrEmpty(name) && pickable.m_itemPrefab != null)
        {
            var drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name
                : null;
        }
        // An item with neither name gives an empty string rather than null.
        return string.IsNullOrEmpty(name) ? string.Empty : Localize(name);
    }

    private static string Localize(string text)
    {
        if (Localization.instance == null)
            return text;
        return Localization.instance.Localize(text);
    }
}

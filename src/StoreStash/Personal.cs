using DrareVex.Chests;

namespace StoreStash;

/// <summary>
/// Which chests are yours for the personal quick stack ("Which chests are yours"), and which of them the quick stack
/// key leaves to it.
/// </summary>
internal static class Personal
{
    /// <summary>Whether the chest counts as one of yours, by the three settings.</summary>
    internal static bool Counts(Container chest, long me)
    {
        if (chest == null || me == 0L) return false;
        if (Settings.PersonalGameChests.Value && GamePersonal(chest, me)) return true;
        if (Settings.PersonalMarked.Value && ChestMine.IsMine(chest, me)) return true;
        // Every chest you built, unless someone else marked it as theirs.
        return Settings.PersonalBuilt.Value && BuiltBy(chest, me) && !ChestMine.MarkedByOther(chest, me);
    }

    /// <summary>
    /// Whether the quick stack key leaves the chest to the personal key, with "Use my personal chests" off: your
    /// Personal Chests and the chests you marked, each while the personal key counts that kind; never every chest
    /// you built.
    /// </summary>
    internal static bool LeftToPersonalKey(Container chest, long me)
    {
        if (chest == null || me == 0L) return false;
        return Settings.PersonalGameChests.Value && GamePersonal(chest, me)
            || Settings.PersonalMarked.Value && ChestMine.IsMine(chest, me);
    }

    /// <summary>The kinds of marked chests that count as personal, for the pack's other chest users.</summary>
    internal static PersonalKinds Kinds() => Settings.PersonalMarked != null && Settings.PersonalMarked.Value ? PersonalKinds.Mine : PersonalKinds.None;

    /// <summary>The game's own Personal Chest, built by you.</summary>
    private static bool GamePersonal(Container chest, long me) => chest.m_privacy == Container.PrivacySetting.Private && BuiltBy(chest, me);

    private static bool BuiltBy(Container chest, long me)
    {
        Piece piece = chest.GetComponentInParent<Piece>();
        return piece != null && piece.GetCreator() == me;
    }
}

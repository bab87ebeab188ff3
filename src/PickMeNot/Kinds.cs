namespace PickMeNot
{
    /// <summary>
    /// Who may unlock a plant, stored with its lock as the number: none is 0, which the lock keeps for "not locked".
    /// </summary>
    internal enum Unlocker
    {
        OnlyMe = 1,
        MeAndWardBuilders = 2,
        Anyone = 3,
    }

    /// <summary>What the key can lock.</summary>
    internal enum Lockables
    {
        Plants,
        AnythingPickable,
    }

    /// <summary>Which plants the player plants start locked.</summary>
    internal enum StartLocking
    {
        Off,
        Listed,
        Everything,
    }

    /// <summary>When padlocks show over locked plants.</summary>
    internal enum PadlockShow
    {
        WhileModifierHeld,
        Always,
        Never,
    }

    /// <summary>How the game answers a use of a plant: as itself, with the lock key's press, or not at all.</summary>
    internal enum PickAnswer
    {
        Game,
        KeysPress,
        Refused,
    }
}

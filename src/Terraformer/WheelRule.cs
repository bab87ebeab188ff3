namespace Terraformer;

// When the mouse wheel belongs to the tool and when to the game.
// The rule is kept as free functions so the combinations can be checked without the game loaded underneath.
internal static class WheelRule
{
    // Whether the game's own blocking of the wheel stays, given whether the module and its setting are on
    // and the hoe or the cultivator is held.
    internal static bool Blocks(bool gameBlocks, bool on, bool settingOn, bool hoeOrCultivator)
    {
        // The game's block is lifted only when all three hold; it never adds a block the game
        // didn't have.
        return gameBlocks && !(on && settingOn && hoeOrCultivator);
    }

    // Whether the cultivator's own keys act this frame: not while the wheel is open.
    internal static bool KeysAct(bool wheelOpen)
    {
        return !wheelOpen;
    }

    // While the wheel is open over the hoe or the cultivator the value stays as it was before; otherwise it takes the new one.
    internal static int TurnWhileOpen(int before, int after, bool wheelOpen, bool hoeOrCultivator)
    {
        // The tool's value is held as before only when the wheel is open and a hoe or cultivator
        // is held, so the game's wheel doesn't change it then.
        return wheelOpen && hoeOrCultivator ? before : after;
    }
}

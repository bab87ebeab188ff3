using HarmonyLib;
using UnityEngine;
using Valheim.UI;

namespace PowerWheel;

// The forsaken powers as the wheel's root configuration.
internal sealed class PowerRoot : OpenRadialConfig, IRadialConfig
{
    /// <summary>
    /// Opens the root of the wheel through the game's radial menu.
    /// </summary>
    string IRadialConfig.LocalizedName => "Forsaken powers";

    Sprite IRadialConfig.Sprite => null;

    void IRadialConfig.InitRadialConfig(RadialBase radial) => Wheel.RootOpened(radial);
}

// The page of powers.
internal sealed class PowerPage : IRadialConfig
{
    public string LocalizedName => "Forsaken powers";

    public Sprite Sprite => null;

    public void InitRadialConfig(RadialBase radial) => Wheel.PageOpened(radial);
}

// One power's entry: its name and icon.
internal sealed class PowerChoice : IRadialConfig
{
    internal PowerChoice(string name, Sprite icon)
    {
        LocalizedName = name;
        Sprite = icon;
    }

    public string LocalizedName { get; }

    public Sprite Sprite { get; }

    /// <summary>
    /// Nothing to set up; the entry only carries a name and an icon.
    /// </summary>
    public void InitRadialConfig(RadialBase radial)
    {
    }
}

// One icon of the page of powers.
internal sealed class Slot
{
    // The power's name.
    internal string Power;

    // The power's status effect, and the name shown for it.
    internal StatusEffect Effect;
    internal string ShownName;

    internal RadialMenuElement Element;

    internal bool Current;
    internal bool Locked;
    internal bool Hidden;
    internal string LockedReason;

    // The word under the icon, and whether it changed.
    internal string SubTitle;
    /// <summary>
    /// Set when SubTitle changes, so the text is only redrawn when needed.
    /// </summary>
    internal bool SubTitleChanged;
}

// Stand-in for the game's status effects: a named effect (a forsaken power among them, named GP_…) with its shown
// name, icon, tooltip and cooldown; SE_Stats, one that changes the wearer's stats.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    /// <summary>The shown name, often a $ word the game's localization turns into text.</summary>
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    /// <summary>Seconds until a forsaken power can be used again after it is used.</summary>
    public float m_cooldown;

    public virtual string GetTooltipString() => m_tooltip;

    /// <summary>A time as minutes and seconds ("2m 5s"), or seconds alone under a minute ("42s").</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int seconds = Mathf.CeilToInt(time);
        int minutes = seconds / 60;
        return minutes > 0 || alwaysShowMinutes ? minutes + "m " + seconds % 60 + "s" : seconds + "s";
    }
}

/// <summary>A status effect that changes the wearer's stats: here what he may carry.</summary>
public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
}

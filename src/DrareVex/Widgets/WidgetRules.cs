using System;
using System.Collections.Generic;

namespace DrareVex.Widgets;

// The plain rules behind this pack's buttons and switches: the numbers behind how wide a group's buttons are, where each sits
// and how much room its words get, with nothing that draws in it.
internal static class WidgetRules
{
    internal const float FloorButton = 122f;
    internal const string FloorWords = "New (empty)";

    // The least room kept on each side of a button's words, the room out of the box, and the most.
    internal const float LeastRoom = 16f;
    internal const int RoomDefault = 20;
    internal const int RoomMost = 32;

    // The size a button's words run at.
    internal const int WordsSize = 16;

    // The smallest size a button's words shrink to when they do not fit.
    internal const int SmallestWords = 10;

    // How solid the words of a button that cannot be pressed read.
    internal const float OffAlpha = 0.25f;

    // A mod's own room setting at this value follows the pack's shared one.
    internal const int FollowShared = 0;

    // The gap between a switch's box and its words, in pixels.
    internal const float SwitchGap = 6f;

    // The room a window's buttons leave on each side of their words: the setting, kept between the least and the most.
    internal static float Room(int setting)
    {
        // Clamps into 16..32, so a setting of 10 gives 16 and 40 gives 32. RoomHere relies on this
        // to turn an own value of 1 to 15 into 16.
        return Math.Max(LeastRoom, Math.Min(RoomMost, setting));
    }

    // A mod's own room, or the shared one when the mod's own is set to follow it.
    internal static float RoomHere(int own, int shared) => Room(own <= FollowShared ? shared : own);

    // The widest of a group's word widths.
    internal static float Widest(IEnumerable<float> words)
    {
        float widest = 0f;
        // A null or empty group measures 0, so the group's width becomes the two rooms alone, or
        // least if that is larger.
        if (words == null) return widest;
        foreach (float width in words)
        {
            if (width > widest) widest = width;
        }

        return widest;
    }

    // The one width every button of a group shares: the widest of their words plus the room on each side (never less than the
    // least room), and never below least.
    internal static float Width(float widestWords, float room, float least = 0f) => Math.Max(least, (float)Math.Ceiling(Math.Max(0f, widestWords) + 2f * Math.Max(room, LeastRoom)));

    // Width over a group's word widths as they stand.
    internal static float Width(IEnumerable<float> words, float room, float least = 0f) => Width(Widest(words), room, least);

    // The room a button keeps on each side of its words: a sixth of the button, at the most the least room.
    internal static float Inset(float buttonWidth) => Math.Min(LeastRoom, Math.Max(0f, buttonWidth) / 6f);

    // Whether a button's own words fit it with the room kept on each side, a small tolerance so an exact fit is not called off by
    // rounding.
    internal static bool Fits(float words, float buttonWidth) => words <= buttonWidth - 2f * Inset(buttonWidth) + 0.01f;

    // How far a row of widths, with a gap between each, reaches.
    internal static float Across(int count, float width, float gap) => count <= 0 ? 0f : (count * width) + ((count - 1) * gap);

    // Where the column at index starts.
    internal static float Left(int index, int columns, float width, float gap) => columns <= 0 ? 0f : (index % columns) * (width + gap);

    // Where the row at index starts, every button the same height.
    internal static float Top(int index, int columns, float height, float gap) => columns <= 0 ? 0f : (index / columns) * (height + gap);

    // How a button should look given whether it is picked and whether pressing it can do anything now.
    internal static ChoiceLook Choice(bool picked, bool canAct) => canAct ? (picked ? ChoiceLook.Picked : ChoiceLook.Pickable) : ChoiceLook.Off;

    // How solid the words of a button in that look read.
    internal static float Alpha(ChoiceLook look) => look == ChoiceLook.Off ? OffAlpha : 1f;

    // Whether a button in that look carries the pack's tint.
    internal static bool Tinted(ChoiceLook look) => look == ChoiceLook.Picked;

    // The width a switch takes: its box, the gap, its words and two pixels more.
    internal static float SwitchWidth(float box, float words) => (float)Math.Ceiling(box + SwitchGap + Math.Max(0f, words) + 2f);
}

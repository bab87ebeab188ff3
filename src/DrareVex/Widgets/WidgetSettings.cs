using BepInEx.Configuration;
using DrareVex.Kit;
using static DrareVex.Widgets.WidgetRules;

namespace DrareVex.Widgets;

// The settings a window's widgets place themselves by: the pack's shared Windows (every mod) section, and RoomOf reading a
// mod's own room beside that shared one.
internal static class WidgetSettings
{
    internal const string Section = "Windows (every mod)";

    internal static ConfigEntry<int> ButtonRoom { get; private set; }

    internal const string Name = "Room beside a button's words";

    /// <summary>
    /// The range starts at FollowShared (0) rather than LeastRoom. That allows 0 to mean follow,
    /// and lets 1 to 15 be accepted here and then clamped to 16 by Room.
    /// </summary>
    internal static readonly AcceptableValueRange<int> OwnRange = new(FollowShared, RoomMost);
    internal static readonly string OwnDescription = $"Pixels of empty room on each side of a button's words in this mod's windows. {FollowShared} (out of the box): " +
                             $"follows \"{Name}\" in {Section}. {LeastRoom} to {RoomMost}: this mod's own " +
                             $"({LeastRoom} is the least; a value below it counts as {(int)LeastRoom}). A window " +
                             $"takes a new value the next time it opens.";

    internal static void Bind(ModuleSettings settings)
    {
        // The room a button's words leave on each side of them, shared by every group of buttons the pack's windows build.
        ButtonRoom = settings.BindShared(Section, nameof(ButtonRoom), RoomDefault, Name, RoomDefault, $"Pixels of empty room on each side of a button's words, in the pack's windows. Each group of buttons shares one width: its longest words plus " +
            $"this room on each side, so no words touch a button's edges. {LeastRoom} to {RoomMost}: {LeastRoom} is the least, {RoomDefault} out of the box. " +
            $"Each mod has its own \"{Name}\", which follows this one unless set. A window takes a new value the next time it opens.", new AcceptableValueRange<int>((int)LeastRoom, RoomMost), null);
    }

    // The room a mod's own setting beside a button's words takes, the shared one when it is set to follow it.
    internal static float RoomOf(ConfigEntry<int> own) => RoomHere(own?.Value ?? FollowShared, ButtonRoom?.Value ?? RoomDefault);
}

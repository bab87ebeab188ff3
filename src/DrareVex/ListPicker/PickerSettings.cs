using BepInEx.Configuration;
using DrareVex.Kit;

namespace DrareVex.ListPicker
{
    /// <summary>The configuration manager's window, where one is loaded: whether it shows, its scale, and its hotkey.</summary>
    internal static class Manager
    {
        /// <summary>
        /// With no configuration manager found, or its property unreadable, the window counts as
        /// showing.
        /// </summary>
        internal static bool WindowShows()
        {
            Look();
            if (plugin == null || displaying == null) { return true; }
            // A failed read drops the property so later calls do not keep throwing.
            try { return (bool)displaying.GetValue(plugin, null); }
            catch (System.Exception) { displaying = null; return true; }
        }

        /// <summary>The configuration manager's scale factor where it has a sane one, else 1.</summary>
        internal static float Scale()
        {
            Look();
            if (plugin == null || scale == null) { return 1f; }
            try
            {
                float factor = (float)scale.GetValue(plugin, null);
                // Only values strictly between 0.25 and 8 are taken; 0, negatives or 10 give 1.
                return factor > 0.25f && factor < 8f ? factor : 1f;
            }
            catch (System.Exception) { scale = null; return 1f; }
        }

        /// <summary>Sets the configuration manager's hotkey override while held, and puts it back after.</summary>
        internal static void HoldKeys(bool hold)
        {
            Look();
            // Repeated holds or releases are ignored, so the saved value is never overwritten by
            // the value this class set itself.
            if (plugin == null || overrideHotkey == null || hold == held) { return; }
            try
            {
                if (hold)
                {
                    // The manager's own setting is saved before overriding, so releasing puts back
                    // exactly what was there.
                    before = (bool)overrideHotkey.GetValue(plugin);
                    overrideHotkey.SetValue(plugin, true);
                    held = true;
                }
                else
                {
                    // Cleared before the write, so a failing write still leaves the state
                    // released.
                    held = false;
                    overrideHotkey.SetValue(plugin, before);
                }
            }
            catch (System.Exception) { held = false; overrideHotkey = null; }
        }

        /// <summary>Finds the configuration manager and its members, once.</summary>
        private static void Look()
        {
            if (looked) { return; }
            // Set before searching, so a failure is not retried on every call.
            looked = true;
            try
            {
                // The first guid found wins, so the order of Guids sets which manager is used
                // where both are loaded.
                foreach (string guid in Guids)
                {
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var info)
                        && info?.Instance != null) { plugin = info.Instance; break; }
                }
                if (plugin == null) { return; }
                var type = plugin.GetType();
                displaying = type.GetProperty("DisplayingWindow", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                overrideHotkey = type.GetField("OverrideHotkey", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                scale = type.GetProperty("ScaleFactor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Members of an unexpected type are dropped, so the casts in the callers cannot
                // meet another type.
                if (displaying?.PropertyType != typeof(bool)) { displaying = null; }
                if (overrideHotkey?.FieldType != typeof(bool)) { overrideHotkey = null; }
                if (scale?.PropertyType != typeof(float)) { scale = null; }
            }
            catch (System.Exception) { plugin = null; }
        }

        private static bool looked;
        private static BepInEx.BaseUnityPlugin plugin;
        private static System.Reflection.PropertyInfo displaying;
        private static System.Reflection.FieldInfo overrideHotkey;
        private static System.Reflection.PropertyInfo scale;
        private static bool held;
        private static bool before;
        /// <summary>The configuration manager guids looked for, in order.</summary>
        private static readonly string[] Guids = { "_shudnal.ConfigurationManager", "com.bepis.bepinex.configurationmanager" };
    }

    /// <summary>The switches of the picker window, shared by every mod of the pack.</summary>
    internal static class PickerSettings
    {
        /// <summary>Where the switches sit on the settings screen.</summary>
        internal const string Section = "Lists (every mod)";

        /// <summary>Appended to every switch's description.</summary>
        private const string OneForAll = " One setting for every mod: they all open the same picker window.";

        /// <summary>Whether a list setting has a Pick button beside it.</summary>
        internal static ConfigEntry<bool> PickButtons { get; private set; }

        /// <summary>Whether the text box stays beside the Pick button or gives way to a line saying how many things the list holds.</summary>
        internal static ConfigEntry<bool> TypedBox { get; private set; }

        /// <summary>How much of the screen the picker window takes.</summary>
        internal static ConfigEntry<PickerSize> WindowSize { get; private set; }

        /// <summary>The size of the pictures in the picker window.</summary>
        internal static ConfigEntry<PictureSize> Pictures { get; private set; }

        /// <summary>Whether each picture has its name under it.</summary>
        internal static ConfigEntry<bool> Names { get; private set; }

        /// <summary>Whether the picker also shows, grayed, what the character hasn't found yet.</summary>
        internal static ConfigEntry<bool> Unfound { get; private set; }

        /// <summary>Whether each list opens where the player left it this session.</summary>
        internal static ConfigEntry<bool> Remember { get; private set; }

        /// <summary>Binds the switches.</summary>
        internal static void Bind(ModuleSettings settings)
        {
            // The numbers give the order of the switches within the section.
            PickButtons = settings.BindShared(Section, "PickButtons", true, "Pick buttons on list settings",
                30, "On (out of the box): every setting that holds a list of the game's things (pieces, items, creatures) has a Pick button beside it here, which opens a window of everything the list can hold, with pictures: a click adds a thing to the list or takes it out. The list's text stays as it is written now, so typing works as before. Off: the lists are plain text boxes." + OneForAll);
            TypedBox = settings.BindShared(Section, "TypedBox", true, "Keep the typed box beside the button",
                29, "On (out of the box): each list keeps its text box beside the Pick button, for typing. Off: the box gives way to a short line saying how many things the list holds." + OneForAll);
            WindowSize = settings.BindShared(Section, "WindowSize", PickerSize.Large, "Window size",
                28, "How much of the screen the picker window takes: Small, Medium or Large (out of the box, as the pack's other windows), in the middle of the screen." + OneForAll);
            Pictures = settings.BindShared(Section, "PictureSize", PictureSize.Large, "Picture size",
                27, "The size of the pictures in the picker window: Small fits more on the screen, Large (out of the box) shows them as the game's own menus do." + OneForAll);
            Names = settings.BindShared(Section, "Names", false, "Names under the pictures",
                26, "On: each picture has its name under it. Off (out of the box): the name shows at the bottom of the window as you point at a picture, as in the game's build menu, so more pictures fit." + OneForAll);
            Unfound = settings.BindShared(Section, "Unfound", true, "Show things you haven't found yet",
                25, "On (out of the box): the picker shows everything the list can hold, what your character hasn't found or learned yet grayed. Off: only what your character knows (at the main menu, where no character is loaded, everything). Whatever is already on a list always shows." + OneForAll);
            Remember = settings.BindShared(Section, "Remember", true, "Each list opens where you left it",
                24, "On (out of the box): the picker opens each list where you left it this session (its choice on the left, its search, its grouping). Off: each list opens on everything it can hold." + OneForAll);
        }

        /// <summary>
        /// Each switch reads as its default until Bind has run, so callers before binding get the
        /// out-of-the-box behaviour.
        /// </summary>
        internal static bool ButtonsOn { get { return PickButtons == null || PickButtons.Value; } }

        internal static bool TypedBoxOn { get { return TypedBox == null || TypedBox.Value; } }

        internal static PickerSize Size { get { return WindowSize?.Value ?? PickerSize.Large; } }

        internal static bool LargePictures { get { return Pictures == null || Pictures.Value == PictureSize.Large; } }

        /// <summary>
        /// Off before binding, matching its false default.
        /// </summary>
        internal static bool NamesOn { get { return Names != null && Names.Value; } }

        internal static bool UnfoundOn { get { return Unfound == null || Unfound.Value; } }

        internal static bool RememberOn { get { return Remember == null || Remember.Value; } }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

using DrareVex.Kit;

namespace DrareVex.ListPicker
{
    /// <summary>Gives a module's text-list settings a Pick button in the settings window, which opens a picker with pictures of
    /// the game's things the list can hold.</summary>
    /// <remarks>
    /// Call <see cref="Attach"/> for each string entry with its <see cref="ListSpec"/>, and <see cref="Resolve"/> once next to the
    /// other resolve steps. An entry whose button fails once is drawn as its plain typed box from then on.
    /// </remarks>
    internal static class Lists
    {
        /// <summary>
        /// Pickers are kept by entry and, through SpecsByName, by file, section and key, so SpecOf
        /// still finds one when a different ConfigEntryBase object stands for the same setting.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigEntryBase, ListSpec> Specs = new System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigEntryBase, ListSpec>();
        private static readonly System.Collections.Generic.Dictionary<string, ListSpec> SpecsByName = new System.Collections.Generic.Dictionary<string, ListSpec>();
        /// <summary>
        /// Names of entries whose Pick button threw once; they stay plain typed boxes until the
        /// game restarts, because nothing here ever removes a name.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Broken = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// The two switches are copied only during Layout, so a change made partway through a frame
        /// cannot give Layout and Repaint different controls and break IMGUI's layout.
        /// </summary>
        private static bool buttons = true;
        private static bool typedBox = true;
        /// <summary>
        /// The last answer from Ready for each entry name, worked out during Layout and reused by
        /// the events that follow in the same frame.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> NotReady = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// The wrapped style is built from one skin and built again when GUI.skin changes, because
        /// a GUIStyle copies its source style only when it is made.
        /// </summary>
        private static GUISkin wrappedFor;
        private static GUIStyle wrapped;

        /// <summary>Give the string entry "<paramref name="entry"/>" the picker described by "<paramref name="spec"/>".</summary>
        internal static void Attach(ConfigEntryBase entry, ListSpec spec)
        {
            // Only string settings can carry a picker, since the typed box reads and writes
            // BoxedValue as a string.
            if (entry == null || spec == null || entry.SettingType != typeof(string)) return;

            ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(entry);
            // Without configuration-manager hints there is no CustomDrawer to set, so the entry
            // keeps the default drawer and gets no picker.
            if (hints == null) return;

            Specs[entry] = spec;
            SpecsByName[NameOf(entry)] = spec;
            hints.CustomDrawer = Draw;
        }

        /// <summary>Check whether the things of "<paramref name="spec"/>" can be read now: null when any of its kinds can,
        /// otherwise the reason to say.</summary>
        internal static string Ready(ListSpec spec)
        {
            // Only the first reason is kept: for a spec with Items and Creatures before the game
            // loads, the answer is "once the game has loaded".
            string foundWhy = null;

            foreach (ThingKind kind in spec.Kinds)
            {
                // A single kind that can be read is enough for the button to work.
                if (GameThings.Ready(kind, out string why))
                    return null;

                if (foundWhy == null)
                    foundWhy = why;
            }

            // This is also null when Kinds is empty, so a spec with no kinds counts as ready.
            return foundWhy;
        }

        /// <summary>Tell the user how many things are in "<paramref name="text"/>" for "<paramref name="spec"/>".</summary>
        internal static string Summary(string text, ListSpec spec)
        {
            List<ListEntry> entries = ListText.Read(text, spec.Format);
            if (entries.Count == 0)
                return string.IsNullOrEmpty(spec.EmptyMeans) ? "Empty" : "Empty: " + spec.EmptyMeans;

            string noun;

            // One kind gets its own noun. Mixed kinds say "thing", for example "3 things".
            if (spec.Kinds.Length == 1) noun = Noun(spec.Kinds[0], entries.Count);
            else noun = entries.Count == 1 ? "thing" : "things";

            // The invariant culture keeps the count free of local digit grouping.
            return entries.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + noun;
        }

        /// <summary>Name "<paramref name="count"/>" things of "<paramref name="kind"/>".</summary>
        internal static string Noun(ThingKind kind, int count)
        {
            bool one = count == 1;
            switch (kind)
            {
                case ThingKind.Pieces: return one ? "piece" : "pieces";
                case ThingKind.Items: return one ? "item" : "items";
                case ThingKind.Creatures: return one ? "creature" : "creatures";
                default: return one ? "kind of item" : "kinds of item";
            }
        }

        /// <summary>Settle the game's own lists behind the picker. To share with other mods, see
        /// <see cref="DrareVex.Catalogue.GameLists"/>.</summary>
        internal static void Resolve(List<string> missingOptional)
        {
            // If the shared lists fail, startup does not stop; the loss is reported as a missing
            // optional feature.
            try { DrareVex.Catalogue.GameLists.Resolve(missingOptional); }
            catch (Exception)
            {
                missingOptional.Add("the game's build menu favorites (the list picker shows none)");
            }
        }

        /// <summary>True when an entry has the picker.</summary>
        internal static bool IsAttached(ConfigEntryBase entry)
        {
            return entry != null && Specs.ContainsKey(entry);
        }

        /// <summary>The entry's config file, section and key, one per line.</summary>
        internal static string NameOf(ConfigEntryBase entry)
        {
            // The config path may be absent, and an empty string then stands in, so the name
            // always has three lines.
            return (entry.ConfigFile?.ConfigFilePath ?? string.Empty) + "\n" + entry.Definition.Section + "\n" + entry.Definition.Key;
        }

        /// <summary>The picker description of "<paramref name="entry"/>", found by the entry or by its name; null when it has none.</summary>
        internal static ListSpec SpecOf(ConfigEntryBase entry)
        {
            if (entry == null) return null;

            if (Specs.TryGetValue(entry, out ListSpec spec)) return spec;
            return SpecsByName.TryGetValue(NameOf(entry), out spec) ? spec : null;
        }

        /// <summary>Draw an entry in the settings window: its typed box or its count, and the Pick button beside it.</summary>
        private static void Draw(ConfigEntryBase entry)
        {
            if (entry == null) return;

            // The switches are read only in Layout; see buttons.
            if (Event.current.type == EventType.Layout)
            {
                buttons = PickerSettings.ButtonsOn;
                typedBox = PickerSettings.TypedBoxOn;
            }

            string name = NameOf(entry);
            ListSpec spec = SpecOf(entry);
            // With no spec, after a failure, or with buttons switched off, the plain box is drawn,
            // so the setting can still be edited.
            if (spec == null || Broken.Contains(name) || !buttons)
            {
                PlainBox(entry);
                return;
            }

            bool inRow = false;
            try
            {
                // Ready is checked only during Layout. Repaint and input events reuse the same
                // answer, so the button's enabled state matches across the frame.
                if (Event.current.type == EventType.Layout)
                    NotReady[name] = Ready(spec);

                NotReady.TryGetValue(name, out string why);
                string text = entry.BoxedValue as string ?? string.Empty;

                GUILayout.BeginHorizontal();
                // This records that a horizontal group is open, so the catch can close it and keep
                // BeginHorizontal and EndHorizontal paired.
                inRow = true;

                if (typedBox) TypedBox(entry, text);
                else GUILayout.Label(Summary(text, spec), GUILayout.MinWidth(40f), GUILayout.ExpandWidth(true));

                bool enabled = GUI.enabled;
                // The button is greyed out when the list cannot be read or a picker window is
                // already open, and GUI.enabled is put back afterwards so the rows after it are
                // unaffected.
                GUI.enabled = enabled && why == null && !PickerWindow.IsOpen;
                bool clicked = GUILayout.Button(new GUIContent(
                    why == null ? "Pick" : "Pick: " + why,
                    why == null ? "Pick from pictures of everything this list can hold." : "The game's things for this list can be read " + why + "."),
                    GUILayout.ExpandWidth(false));
                GUI.enabled = enabled;

                GUILayout.EndHorizontal();
                inRow = false;

                // The window opens only after the row is closed, so opening it cannot leave a
                // group unbalanced.
                if (clicked && why == null) PickerWindow.Open(entry, spec);
            }
            catch (ExitGUIException)
            {
                // IMGUI uses ExitGUIException to cut short the rest of the GUI pass on purpose, so
                // it must go through and not mark the entry as broken.
                throw;
            }
            catch (Exception e)
            {
                if (inRow)
                {
                    // The group is closed on a best-effort basis; a second failure here is
                    // swallowed so the entry is still marked broken and the warning still goes
                    // out.
                    try { GUILayout.EndHorizontal(); } catch (Exception) { }
                }

                Broken.Add(name);
                spec.Warn?.Invoke("The Pick button of \"" + entry.Definition.Key + "\" in the settings window failed (" + e.GetType().Name + ": "
                    + e.Message + "); the list shows as its typed box from now on, and works as before.");
            }
        }

        private static void PlainBox(ConfigEntryBase entry)
        {
            TypedBox(entry, entry.BoxedValue as string ?? string.Empty);
        }

        /// <summary>A word-wrapped text area for "<paramref name="text"/>" that writes what is typed back to the entry.</summary>
        private static void TypedBox(ConfigEntryBase entry, string text)
        {
            if (wrapped == null || wrappedFor != GUI.skin)
            {
                wrappedFor = GUI.skin;
                wrapped = new GUIStyle(GUI.skin.textArea) { wordWrap = true };
            }

            // The font size is copied each time, so changes to the skin's size show up without
            // building the style again.
            wrapped.fontSize = GUI.skin.textArea.fontSize;

            string typed = GUILayout.TextArea(text, wrapped, GUILayout.MinWidth(40f), GUILayout.ExpandWidth(true));
            // The value is written only on a real change, so the entry is not set again on every
            // frame.
            if (typed != text) entry.BoxedValue = typed;
        }
    }
}

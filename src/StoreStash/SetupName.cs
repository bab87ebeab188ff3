using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// The chest's own text, read and written as a setup's name.
    /// </summary>
    internal static class SetupName
    {
        /// <summary>
        /// A chest's text longer than this is cut for a setup's name, and a typed name is held to it
        /// when written.
        /// </summary>
        internal const int MaxLength = 32;

        /// <summary>
        /// Looked at before a text is cut to MaxLength, so a text of any length is the same work as
        /// one of this limit; a high surrogate at the end of it is left out.
        /// </summary>
        private const int LookedAt = 1024;

        /// <summary>MyLittleUI's plugin id, to tell a chest it renamed when that mod is loaded.</summary>
        internal const string MyLittleUiGuid = "shudnal.MyLittleUI";

        /// <summary>The text a chest holds, cut to its first <see cref="LookedAt"/> characters without splitting a surrogate pair.</summary>
        private static string Capped(string name)
        {
            if (name == null || name.Length <= LookedAt)
            {
                return name;
            }
            // A high surrogate at the cut is dropped so its low half isn't left missing.
            return name.Substring(0, char.IsHighSurrogate(name[LookedAt - 1]) ? LookedAt - 1 : LookedAt);
        }

        /// <summary>The text a setup uses for its name, trimmed to <see cref="MaxLength"/>; <see cref="string.Empty"/> for one with no text.</summary>
        internal static string Plain(string name)
        {
            string trimmed = Setups.Shown(name).Trim();
            // Cut respects whole characters, so the name may come out shorter than 32.
            trimmed = trimmed.Length > MaxLength ? Cut(trimmed, MaxLength) : trimmed;
            foreach (char each in trimmed)
            {
                if (!Blank(each))
                {
                    return trimmed;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A character that is white space or draws as none of its own: the zero width joiner and
        /// non-joiner, the hangul fillers, braille blank, or a combining grapheme joiner, so a text
        /// of only these is nothing a chest is named with.
        /// </summary>
        private static bool Blank(char each)
        {
            return char.IsWhiteSpace(each)
                || each == 0x200D || each == 0x200C || each == 0x3164 || each == 0x115F || each == 0x1160
                || each == 0xFFA0 || each == 0x2800 || each == 0x034F;
        }

        /// <summary>
        /// The text cut to a most of characters, for fitting it into a chest's room: on the last
        /// combining character - a base character and the accents that follow it - that starts within
        /// the most, so no accent keeps its base out, or cut to the most when that leaves only blanks.
        /// Blank at the cut thrown out too, so nothing of a cut ends blank. A cut never splits a
        /// surrogate pair, nor leaves half a flag on its own.
        /// </summary>
        internal static string Cut(string text, int most)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= most)
            {
                return text ?? string.Empty;
            }
            int keep = 0;
            // Text elements starting after position most are dropped; one starting exactly at most
            // is where the cut falls, keeping all before it.
            foreach (int start in StringInfo.ParseCombiningCharacters(text))
            {
                if (start > most)
                {
                    break;
                }
                keep = start;
            }
            string kept = Strip(text.Substring(0, keep));
            if (AllBlank(kept))
            {
                // Cut where only blanks fit into the room, e.g. a name whose first element is
                // longer than the room: it is then cut by characters instead, never leaving a half
                // pair.
                kept = Strip(text.Substring(0, char.IsHighSurrogate(text[most - 1]) ? most - 1 : most));
            }
            return kept;
        }

        private static bool AllBlank(string text)
        {
            foreach (char each in text)
            {
                if (!Blank(each))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Where a cut leaves it mid character: white space or a joiner on the end, or a flag's regional indicator left without its pair.</summary>
        private static string Strip(string kept)
        {
            for (; ; )
            {
                kept = kept.TrimEnd();
                if (kept.Length > 0 && (kept[kept.Length - 1] == 0x200D || kept[kept.Length - 1] == 0x200C))
                {
                    kept = kept.Substring(0, kept.Length - 1);
                    continue;
                }
                int surrogates = 0;
                // Counts trailing regional indicator pairs, each one a surrogate pair, from the
                // end back.
                for (int c = kept.Length; c >= 2 && kept[c - 2] == 0xD83C && kept[c - 1] >= 0xDDE6 && kept[c - 1] <= 0xDDFF; c -= 2)
                {
                    surrogates++;
                }
                // An odd count means the last flag lost its partner at the cut, so that one
                // indicator goes.
                if (surrogates % 2 == 1)
                {
                    kept = kept.Substring(0, kept.Length - 2);
                    continue;
                }
                return kept;
            }
        }

        /// <summary>
        /// The text a box's typed name should be written as, or null when nothing is to be written:
        /// the typed text is what the box showed, it shows nothing, or it is the current name. A
        /// name that is empty or the chest kind's own name is written as empty.
        /// </summary>
        internal static string ToWrite(string typed, string shown, string current, string kind)
        {
            string given = typed ?? string.Empty;
            // An unedited box writes nothing, even when what it shows is a cut or tidied form of
            // the real text.
            if (given == (shown ?? string.Empty))
            {
                return null;
            }
            string looked = Plain(given);
            // Only joiners and fillers typed leaves the name as it is instead of clearing it.
            if (ShowsNothing(given))
            {
                return null;
            }
            if (looked.Length == 0 || string.Equals(looked, Plain(kind), StringComparison.OrdinalIgnoreCase))
            {
                looked = string.Empty;
            }
            return looked != (current ?? string.Empty) ? looked : null;
        }

        /// <summary>True when a typed name is not white space but still leaves nothing a chest shows: joiners and fillers alone.</summary>
        internal static bool ShowsNothing(string typed)
        {
            return !string.IsNullOrWhiteSpace(typed) && Plain(typed).Length == 0;
        }

        /// <summary>
        /// Sets a chest's text, as writing a sign does, and tells the chest it changed so another
        /// mod's hover text can follow. True when the text is written or already was, false when
        /// not (no chest, not ready, or owned by another).
        /// </summary>
        internal static bool Write(Container chest, string name)
        {
            ZNetView view = chest != null ? DrareVex.Chests.ChestHooks.NetView(chest) : null;
            // Only the owner of the chest's data writes it; other clients get false and nothing
            // changes.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            // The same cut as reading, so what is written reads back equal and a second write is a
            // no-op.
            name = Cut((name ?? string.Empty).Trim(), MaxLength);
            ZDO zdo = view.GetZDO();
            if (zdo.GetString(ZDOVars.s_text, string.Empty) == name)
            {
                return true;
            }
            zdo.Set(ZDOVars.s_text, name);
            // Sent at once so other players see the new name without waiting for the regular
            // update.
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            ChestChanged(chest);
            return true;
        }

        /// <summary>The chest's <c>m_loading</c> flag, set while its change handler runs here.</summary>
        private static readonly FieldInfo Loading = typeof(Container).GetField(
            "m_loading", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The chest's change handler, run so MyLittleUI rethinks the hover text after a rename.</summary>
        private static readonly MethodInfo OnChanged = typeof(Container).GetMethod(
            "OnContainerChanged", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        /// <summary>
        /// Tells a chest whose own text was just changed what it has become, when MyLittleUI is
        /// loaded: its change handler runs with the chest marked as loading.
        /// </summary>
        internal static void ChestChanged(Container chest)
        {
            if (chest == null || !MyLittleUiLoaded() || Loading == null || OnChanged == null
                || Loading.FieldType != typeof(bool) || (bool)Loading.GetValue(chest))
            {
                return;
            }
            // Marked as loading, so the handler's other work on the chest, such as saving its
            // contents, is kept out while it runs here.
            Loading.SetValue(chest, true);
            try
            {
                OnChanged.Invoke(chest, null);
            }
            catch (Exception error)
            {
                // Said once: another mod's code runs inside and may throw on every rename.
                if (!warned)
                {
                    warned = true;
                    Exception cause = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                    Module.Log.LogWarning("Renamed a chest, but another mod's hover text may show its old name until the chest changes: "
                        + cause.GetType().Name + ": " + cause.Message);
                }
            }
            finally
            {
                Loading.SetValue(chest, false);
            }
        }

        /// <summary>Said once that another mod's hover text may go stale after a rename, so a throw inside that code doesn't go to the log each time.</summary>
        private static bool warned;

        /// <summary>
        /// The text a chest's own text field holds, cut to <see cref="LookedAt"/> and trimmed; empty
        /// when blank or the chest isn't ready.
        /// </summary>
        internal static Func<Container, string> Raw = chest =>
        {
            ZNetView view = chest != null ? DrareVex.Chests.ChestHooks.NetView(chest) : null;
            string text = Capped(view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_text, string.Empty) : string.Empty);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
            return string.Empty;
        };

        /// <summary>A chest's text as a setup's name is read: the game's checked and cut words.</summary>
        internal static Func<Container, string> Read = chest => Plain(Capped(Raw(chest)));

        /// <summary>Whether MyLittleUI is loaded, so <see cref="ChestChanged"/> has it rethink a renamed chest.</summary>
        internal static Func<bool> MyLittleUiLoaded = () => Chainloader.PluginInfos.ContainsKey(MyLittleUiGuid);
    }
}

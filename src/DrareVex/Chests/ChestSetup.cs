using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// A chest's description text, kept in the chest's network data under <see cref="Key"/>.
    /// </summary>
    internal static class ChestSetup
    {
        /// <summary>The key of the text in a chest's network data.</summary>
        internal const string Key = "obtetia.drarevex.setup";

        /// <summary>The longest text <see cref="Write"/> accepts.</summary>
        internal const int MaxLength = 4000;

        /// <summary>What's in <paramref name="chest"/>'s <see cref="Key"/>, "" if nothing.</summary>
        internal static string Read(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            // A null from GetString, an unloaded chest and a chest never written all read as "".
            return view != null && view.IsValid()
                ? view.GetZDO().GetString(Key, string.Empty) ?? string.Empty
                : string.Empty;
        }

        /// <summary>Writes <paramref name="text"/> (null as empty) into the chest's network data and
        /// sends it at once. False when the chest isn't found or isn't yours, or the text is longer
        /// than <see cref="MaxLength"/>; true when the text is there.</summary>
        internal static bool Write(Container chest, string text)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            // Writing needs ownership of the chest's network object. Length is checked before null
            // becomes empty, so null always passes the length check.
            if (view == null || !view.IsValid() || !view.IsOwner()
                || (text != null && text.Length > MaxLength))
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            text = text ?? string.Empty;
            // Unchanged text returns true without setting or sending anything.
            if (zdo.GetString(Key, string.Empty) == text)
            {
                return true;
            }
            zdo.Set(Key, text);
            // Sends the change at once instead of waiting for the regular sync; skipped when there
            // is no ZDOMan instance.
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            return true;
        }
    }
}

using UnityEngine;

namespace DrareVex.ItemStands
{
    /// <summary>
    /// Whether sockets are marked, how they are marked, and which stands count. It is built once when the settings are read. It needs no canvas.
    /// </summary>
    internal sealed class StandView
    {
        /// <param name="showing">Whether the marks are shown at all.</param>
        internal StandView(bool showing, StandLook look, StandRule rule)
        {
            Showing = showing;
            // The default look and rule stand in for null, so Look and Rule are never null.
            Look = look ?? StandLook.Default;
            Rule = rule ?? StandRule.Default;
        }

        internal bool Showing { get; }

        /// <summary>
        /// How sockets are marked. When none was given, this is the default look.
        /// </summary>
        internal StandLook Look { get; }

        /// <summary>
        /// Which stands and armour stands count. When none was given, this is the default rule.
        /// </summary>
        internal StandRule Rule { get; }
    }
}

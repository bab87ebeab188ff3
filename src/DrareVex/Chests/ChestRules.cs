using System;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// The rules a mod of the pack gives for which chests it may take from.
    /// </summary>
    internal sealed class ChestRules
    {
        /// <summary>How far from you a chest is taken from at most.</summary>
        internal float Range = 20f;

        /// <summary>
        /// Left unset, the switches below are false and the callbacks are null.
        /// </summary>
        internal bool OnlyBuiltByMe;

        internal bool LeaveOne;

        internal bool LeaveOneOfGear;

        internal Func<Container, bool> Skip;

        internal Func<Container, bool> Hide;

        /// <summary>Use chests marked reserved too.</summary>
        internal bool UseReserved;
    }
}

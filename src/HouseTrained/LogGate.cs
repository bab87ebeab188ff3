/*
 * Throttles log lines per kind: Due returns true and starts the wait when a kind may log now, and
 * false while that kind's earlier wait is still running. Kinds are matched by string reference,
 * not by contents, and eight are remembered at once.
 */
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Lets each kind of log line through at most once per wait, remembering a few kinds at a time.
    /// </summary>
    internal sealed class LogGate
    {
        private readonly string[] kinds = new string[8];

        private readonly float[] until = new float[8];

        internal bool Due(string kind, float now, float wait)
        {
            int use = -1;
            for (int i = 0; i < kinds.Length; i++)
            {
                if (ReferenceEquals(kinds[i], kind))
                {
                    if (now < until[i])
                    {
                        return false;
                    }

                    until[i] = now + wait;
                    return true;
                }

                // An unknown kind takes the first empty slot, else the slot whose wait ends
                // soonest, and that slot's old kind is forgotten.
                if (use < 0 || (kinds[use] != null && (kinds[i] == null || until[i] < until[use])))
                {
                    use = i;
                }
            }

            kinds[use] = kind;
            until[use] = now + wait;
            return true;
        }

        internal void Clear()
        {
            System.Array.Clear(kinds, 0, kinds.Length);
            System.Array.Clear(until, 0, until.Length);
        }
    }
}

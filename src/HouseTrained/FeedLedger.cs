using System;
using System.Collections.Generic;

namespace HouseTrained;

// The bookkeeping behind a feeding, with no Unity in it. Each ask is kept until it is answered or
// runs out of time, and the items promised to asks still out are counted per kind, so two asks
// never promise the same last item.
internal sealed class FeedLedger<TCreature>
{
    // How long an answer may take.
    internal const float Wait = 3f;
    // Tries per ask, the first one included.
    internal const int MostTries = 2;

    /// <summary>
    /// One ask stays in the table from Start until Settle, whether Settle is called directly or
    /// through Overdue.
    /// </summary>
    internal sealed class Ask
    {
        internal int Id;
        internal string Kind;       // the kind of item the ask promises
        internal TCreature Creature; // the creature the ask is for
        internal string ItemShown;   // the item as it was named when the ask went up
        internal string CreatureShown;// the creature as it was named when the ask went up
        internal float Since;
        internal int Tries;
    }

    private readonly Dictionary<int, Ask> asks = new Dictionary<int, Ask>();
    // The promised count per kind, for the asks still out.
    private readonly Dictionary<string, int> promised = new Dictionary<string, int>();
    /// <summary>
    /// Starts at 1, so an id of 0 never belongs to an ask.
    /// </summary>
    private int nextId = 1;

    internal int Count => asks.Count;

    // How many items of this kind are promised to asks still out.
    internal int Promised(string kind) => kind != null && promised.TryGetValue(kind, out int have) ? have : 0;

    // Whether one more ask of this kind may go up, given what the bags hold of it minus what is
    // already promised away.
    internal bool CanPromise(string kind, int have) => have - Promised(kind) >= 1;

    // Whether the creature already has an ask up.
    internal bool Busy(TCreature creature)
    {
        foreach (Ask ask in asks.Values)
        {
            if (EqualityComparer<TCreature>.Default.Equals(ask.Creature, creature))
            {
                return true;
            }
        }
        return false;
    }

    internal int Start(string kind, TCreature creature, string itemShown, string creatureShown, float now)
    {
        int id = nextId++;
        // Ids wrap back to 1 before they overflow and are never zero.
        if (nextId == int.MaxValue)
        {
            nextId = 1;
        }
        asks[id] = new Ask { Id = id, Kind = kind, Creature = creature, ItemShown = itemShown,
            CreatureShown = creatureShown, Since = now, Tries = 1 };
        // Start does not check CanPromise; callers check first, or the promised count can go past
        // what the bags hold.
        promised[kind] = Promised(kind) + 1;
        return id;
    }

    internal Ask Find(int id) => asks.TryGetValue(id, out Ask ask) ? ask : null;

    // Takes the ask out of the table and out of the promises.
    internal Ask Settle(int id)
    {
        if (!asks.TryGetValue(id, out Ask ask))
        {
            return null;
        }
        asks.Remove(id);
        // The kind's entry is removed at zero, so the dictionary keeps only kinds with asks still
        // out.
        int left = Promised(ask.Kind) - 1;
        if (left > 0)
        {
            promised[ask.Kind] = left;
        }
        else
        {
            promised.Remove(ask.Kind);
        }
        return ask;
    }

    // Gives the ask one more try with a fresh wait, as long as it has tries left.
    internal bool Again(int id, float now)
    {
        Ask ask = Find(id);
        // With MostTries 2, an ask gets one retry after its first try.
        if (ask == null || ask.Tries >= MostTries)
        {
            return false;
        }
        ask.Tries++;
        ask.Since = now;
        return true;
    }

    // Everything past its wait, settled as unanswered - call with the same clock Start was given.
    internal List<Ask> Overdue(float now)
    {
        // Null when nothing is late, so a quiet tick makes no list; callers must allow for null.
        List<Ask> late = null;
        foreach (Ask ask in asks.Values)
        {
            // Both directions: a backwards clock is a wrong answer, never an endless wait.
            if (now - ask.Since > Wait || now < ask.Since)
            {
                (late ?? (late = new List<Ask>())).Add(ask);
            }
        }
        if (late != null)
        {
            // Settled after the loop, since removing from asks while enumerating its values would
            // throw.
            foreach (Ask ask in late)
            {
                Settle(ask.Id);
            }
        }
        return late;
    }

    internal void Clear()
    {
        // Drops everything without settling; ids keep counting from where they were.
        asks.Clear();
        promised.Clear();
    }
}

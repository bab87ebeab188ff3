// Stand-in for the game's random event system: the raids it has and whether a player is ready for one, reads a
// player's report into the data random raids are decided on, and counts the requests to refresh the events.
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    /// <summary>How often the events were asked to be refreshed.</summary>
    public static int RefreshRequests;

    public struct PlayerEventData
    {
        public Vector3 position;
        public HashSet<string> possibleEvents;
        public int baseValue;
    }

    /// <summary>One raid the world can have, and what a player must and mustn't know or hold for it.</summary>
    public class RandomEvent
    {
        public string m_name = "";
        public bool m_enabled = true;
        public List<string> m_altNotRequiredPlayerKeys = new List<string>();
        public List<ItemDrop> m_altRequiredKnownItems = new List<ItemDrop>();
        public List<ItemDrop> m_altRequiredNotKnownItems = new List<ItemDrop>();
        /// <summary>What the raid spawns.</summary>
        public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    }

    /// <summary>The raid going on now, or null.</summary>
    public RandomEvent m_activeEvent;

    /// <summary>What the raid going on now spawns, or null with none.</summary>
    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_activeEvent?.m_spawn;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private void Awake() => instance = this;

    /// <summary>
    /// Whether the raid can come to the player: he knows one of its required items (where it names any), knows
    /// none of those it requires unknown, and holds none of the keys that keep it away.
    /// </summary>
    public bool PlayerIsReadyForEvent(Player player, RandomEvent randEvent)
    {
        foreach (string key in randEvent.m_altNotRequiredPlayerKeys) if (player.HaveUniqueKey(key)) return false;
        foreach (ItemDrop item in randEvent.m_altRequiredNotKnownItems) if (player.IsMaterialKnown(item.m_itemData.m_shared.m_name)) return false;
        if (randEvent.m_altRequiredKnownItems.Count == 0) return true;
        foreach (ItemDrop item in randEvent.m_altRequiredKnownItems) if (player.IsMaterialKnown(item.m_itemData.m_shared.m_name)) return true;
        return false;
    }

    public static void SetRandomEventsNeedsRefresh() => RefreshRequests++;

    /// <summary>Reads "baseValue" and "possibleEvents" from a player's report; false when it has no base value.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool RetrievePlayerEventData(Dictionary<string, string> playerData, Vector3 position, ref PlayerEventData eventData)
    {
        if (!playerData.TryGetValue("baseValue", out string text) || !int.TryParse(text, out int baseValue)) return false;
        eventData.position = position;
        eventData.baseValue = baseValue;
        eventData.possibleEvents = new HashSet<string>();
        if (playerData.TryGetValue("possibleEvents", out string events))
            foreach (string e in events.Split(',')) if (e.Length > 0) eventData.possibleEvents.Add(e);
        return true;
    }
}

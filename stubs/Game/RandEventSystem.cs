// Stand-in for the game's random event system: reads a player's report into the data random raids are decided
// on, and counts the requests to refresh the events.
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

    private void Awake() => instance = this;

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

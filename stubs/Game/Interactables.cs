// Stand-in for what the player can use with E (Interactable), and a few things used so: a ladder, the barber's
// chair, and a portal.
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Ladder : MonoBehaviour { }

public class Barber : MonoBehaviour { }

/// <summary>A portal: it takes the player to its other end.</summary>
public class Teleport : MonoBehaviour { }

// Stand-in for a few things the player uses with E (Interactable, in Building.cs): a ladder, the barber's
// chair, and a portal.
using UnityEngine;

public class Ladder : MonoBehaviour { }

public class Barber : MonoBehaviour { }

/// <summary>A portal: it takes the player to its other end.</summary>
public class Teleport : MonoBehaviour { }

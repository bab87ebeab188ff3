// Stand-in for the game's container: a chest, a cart or a ship's hold, whose window the inventory GUI shows.
using UnityEngine;

public class Container : MonoBehaviour { }

// Stand-in for the game's grave: the chest a dead player's items are left in.
using UnityEngine;

public class TombStone : MonoBehaviour { }

// Stand-in for the game's gravestone: a dead player's container, left where he fell.
using UnityEngine;

public class TombStone : MonoBehaviour
{
}

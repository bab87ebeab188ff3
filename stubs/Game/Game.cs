// Stand-in for the game's session object, Game, and the profile of the character being played.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>The world's difficulty level, which items made in it carry.</summary>
    public static int m_worldLevel;
    private PlayerProfile m_playerProfile = new PlayerProfile("tester");

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;
}

/// <summary>The character being played: the name of its file.</summary>
public class PlayerProfile
{
    public string m_filename;

    public PlayerProfile(string filename) => m_filename = filename;
}

// Stand-in for the game's world file: the world's name and its unique id.
public class World
{
    public string m_name;
    public long m_uid;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

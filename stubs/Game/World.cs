// Stand-in for the game's world record: a world's name and the id that tells it from every other world.
public class World
{
    public string m_name = "";
    public long m_uid;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

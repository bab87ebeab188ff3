// Stand-in for the game's debug switch (Terminal) and the barber's window, which takes the keyboard while it is open;
// it is shut until a test opens it.
public class Terminal
{
    /// <summary>Whether the game's debug commands are on.</summary>
    public static bool m_showTests;
}

public class PlayerCustomizaton
{
    public static bool m_barberVisible;
    public static bool IsBarberGuiVisible() => m_barberVisible;
}

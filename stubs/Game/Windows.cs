// Stand-in for the game's windows that take the keyboard while they are open: the chat, the console, the text
// input and text viewer dialogs and the barber; each is shut until a test opens it.
public class Chat
{
    public static Chat instance { get; set; }
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Terminal
{
    /// <summary>Whether the game's debug commands are on.</summary>
    public static bool m_showTests;
}

public class Console : Terminal
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextViewer
{
    public static TextViewer instance { get; set; }
    public bool m_visible;
    public bool IsVisible() => m_visible;
}

public class PlayerCustomizaton
{
    public static bool m_barberVisible;
    public static bool IsBarberGuiVisible() => m_barberVisible;
}

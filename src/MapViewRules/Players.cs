using Splatform;
namespace MapViewRules;

/// <summary>
/// Players' pins.
/// </summary>
static class Players
{
    /// <summary>
    /// Whether a pin belongs to another player: it has an owner, or a valid author other than the
    /// local user.
    /// </summary>
    internal static bool ByAnother(Minimap.PinData pin)
    {
        if (pin.m_ownerID != 0) return true;
        if (!pin.m_author.IsValid) return false;
        PlatformUserID me = LocalUser();
        // With no local user to compare against, an author alone does not make the pin another
        // player's.
        return me.IsValid && pin.m_author != me;
    }

    /// <summary>
    /// Our own platform user; when there is none at all it is invalid, which no pin's author equals.
    /// </summary>
    private static PlatformUserID LocalUser()
    {
        try
        {
            return ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID;
        }
        catch (System.Exception)
        {
            return default;
        }
    }
}

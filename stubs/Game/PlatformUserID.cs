// Stand-in for the game's platform user id (Splatform): who a map pin was placed by. The pack passes only "nobody".
namespace Splatform
{
    public struct PlatformUserID { }
}

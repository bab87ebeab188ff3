/*
 * Has the same members as AddToCart.LeaveOne but is a separate type.
 */
namespace Outfitter
{
    enum LeaveOne
    {
        FollowAzuCraftyBoxes, Always, Never
    }
}

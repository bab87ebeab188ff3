/*
 * Declares an internal three-member enum whose default zero value is FollowAzuCraftyBoxes.
 */
namespace AddToCart
{
    enum LeaveOne
    {
        FollowAzuCraftyBoxes, Always, Never
    }
}

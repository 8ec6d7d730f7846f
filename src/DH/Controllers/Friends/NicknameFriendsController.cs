namespace DH.Controllers.Friends
{
    public static class NicknameFriendsController
    {
        /// <summary>
        /// The change of a friendship that a "frd" social event carries (token 4). A positive value
        /// is seen from the side that sent the request, its negative from the side that got it.
        /// </summary>
        public enum RelationshipStatus
        {
            NoRelationshipExpectedRequest = -3,
            DeclinedExpectedRequest = -2,
            FriendsAcceptedExpectationRequest = -1,
            Friends = 1,
            DeclinedExpectingRequest = 2,
            NoRelationshipExpectingRequest = 3
        }
    }
}

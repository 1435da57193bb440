/*
 * Matchmaking progress states plus the record of a match attempt: a Success flag, opponent details
 * and an error message.
 */
namespace ProjectDual.Backend
{
    public enum MatchmakingState
    {
        Idle,
        Registering,
        Waiting,
        Matching,
        Matched,
        Connecting,
        Failed,
        Cancelled,
    }

    public struct MatchResult
    {
        public bool Success;
        public string SessionName;
        public string OpponentId;
        public string OpponentName;
        public int OpponentRating;
        public int OpponentIconId;
        public string ErrorMessage;
    }
}

/*
 * Plain data holder for a trial activation reply: a token string and three long values.
 */
namespace NorvaFen.Infrastructure
{
    internal sealed class TrialActivationReply
    {
        internal string Token { get; set; }
        internal long ServerNow { get; set; }
        internal long IssuedAt { get; set; }
        internal long ExpiresAt { get; set; }
    }
}

/*
 * Lists five trial and license access states; ActivationRequired is the zero default.
 */
namespace NorvaFen.Infrastructure
{
    public enum TrialAccessState
    {
        ActivationRequired = 0,
        TrialActive = 1,
        TrialExpired = 2,
        ClockReview = 3,
        Licensed = 4
    }
}

/*
 * Passes when no checklist is configured; otherwise it needs finalized and fresh, with no required
 * items pending.
 */
namespace NorvaFen.Accounting.Core
{
    public static class MonthEndCloseGatePolicy
    {
        public static bool Passes(bool configured,bool finalized,bool fresh,bool pendingRequired)
        { return !configured || (finalized && fresh && !pendingRequired); }
    }
}

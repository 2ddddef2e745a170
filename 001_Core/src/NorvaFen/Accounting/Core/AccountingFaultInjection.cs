/*
 * Defines the hook through which code signals named crash checkpoints, with a no-op default and an
 * exception type for injected faults.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public interface IAccountingFaultInjector
    {
        void Hit(string checkpoint);
    }

    /// <summary>
    /// The private constructor leaves Instance as the single shared object, and Hit ignores every
    /// checkpoint.
    /// </summary>
    public sealed class NoOpAccountingFaultInjector : IAccountingFaultInjector
    {
        private NoOpAccountingFaultInjector() { }
        public static readonly NoOpAccountingFaultInjector Instance = new NoOpAccountingFaultInjector();
        public void Hit(string checkpoint) { }
    }

    public sealed class AccountingInjectedFaultException : Exception
    {
        public AccountingInjectedFaultException(string checkpoint) : base("Injected Accounting fault at: " + checkpoint) { }
    }

    public static class AccountingV066SelfTest
    {
        /// <summary>
        /// Calls the no-op injector once, then throws if the two known stocktake checkpoint names
        /// are equal.
        /// </summary>
        public static void Run()
        {
            NoOpAccountingFaultInjector.Instance.Hit(AccountingKnownCheckpoints.StocktakeAfterDraftCreatedBeforeBatchLink);
            if (string.Equals(AccountingKnownCheckpoints.StocktakeAfterDraftCreatedBeforeBatchLink, AccountingKnownCheckpoints.StocktakeAfterFirstAdjustmentDocumentPosted, StringComparison.Ordinal))
                throw new InvalidOperationException("Crash-test checkpoints must remain distinct.");
        }
    }
}

using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Crash-test injector of the composition: NORVAFEN_ACCOUNTING_FAULT_CHECKPOINT names one
    /// checkpoint, and Hit throws AccountingInjectedFaultException there. Without the variable
    /// the no-op injector is used.
    /// </summary>
    public sealed class EnvironmentAccountingFaultInjector : IAccountingFaultInjector
    {
        public const string VariableName = "NORVAFEN_ACCOUNTING_FAULT_CHECKPOINT";
        private readonly string _checkpoint;

        private EnvironmentAccountingFaultInjector(string checkpoint) { _checkpoint = checkpoint; }

        public static IAccountingFaultInjector CreateFromEnvironment()
        {
            string checkpoint = Environment.GetEnvironmentVariable(VariableName);
            return string.IsNullOrWhiteSpace(checkpoint)
                ? (IAccountingFaultInjector)NoOpAccountingFaultInjector.Instance
                : new EnvironmentAccountingFaultInjector(checkpoint.Trim());
        }

        public void Hit(string checkpoint)
        {
            if (string.Equals(checkpoint, _checkpoint, StringComparison.Ordinal))
                throw new AccountingInjectedFaultException(checkpoint);
        }
    }
}

/*
 * Runs a fixed sequence of assertions on the period-close workbench rules and throws
 * InvalidOperationException with its message at the first one that fails. A caller that gets
 * through Run therefore knows every rule held. Each action check pairs an allowed state with a
 * refused one, and the navigation check maps four close-check codes to screen keys. A hand-built
 * snapshot then exercises the blocker counter.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV393SelfTest
{
    public static void Run()
    {
        Check(
            AccountingBuildIdentity.IsCheckpointAtLeast("0.393"),
            "Interactive month-end checkpoint identity is missing.");
        // Each action rule is tested from both sides, so a policy that always returns true or
        // always returns false fails here.
        Check(
            AccountingPeriodCloseWorkbenchPolicy.CanOpen("Missing")
            && !AccountingPeriodCloseWorkbenchPolicy.CanOpen("Open"),
            "Period-open action policy failed.");
        Check(
            AccountingPeriodCloseWorkbenchPolicy.CanPrepareFinancialPack("Open")
            && !AccountingPeriodCloseWorkbenchPolicy.CanPrepareFinancialPack("Closed"),
            "Financial-pack action policy failed.");
        Check(
            AccountingPeriodCloseWorkbenchPolicy.CanAttemptClose("Open")
            && !AccountingPeriodCloseWorkbenchPolicy.CanAttemptClose("Closed"),
            "Period-close action policy failed.");
        // Both calls pass Closed as the period state and differ only in the evidence state, so a
        // reopen that supersedes the evidence must block acceptance by itself.
        Check(
            AccountingPeriodCloseWorkbenchPolicy.CanCaptureAcceptance(
                "Closed",
                "CurrentCloseEvidence")
            && !AccountingPeriodCloseWorkbenchPolicy.CanCaptureAcceptance(
                "Closed",
                "SupersededByReopen"),
            "Acceptance action policy failed.");
        Check(
            AccountingPeriodCloseWorkbenchPolicy.CanReopen("Closed")
            && !AccountingPeriodCloseWorkbenchPolicy.CanReopen("Open"),
            "Controlled-reopen action policy failed.");
        Check(
            AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("INTEGRATION_PENDING")
                == "Integration"
            && AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("DRAFT_DOCUMENTS")
                == "Documents"
            && AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("BANK_RECONCILIATION")
                == "CashBank"
            && AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("GLOBAL_TRIAL_BALANCE")
                == "TrialBalance",
            "Close-check navigation policy failed.");
        // Of the three checks only the first is a failing Blocker, so the expected count of 1
        // requires both the failing Warning and the passing Blocker to be left out.
        var snapshot = new PeriodCloseWorkbenchSnapshot();
        snapshot.Checks.Add(new PeriodCloseWorkbenchCheck
        {
            Severity = "Blocker",
            Result = "Fail",
        });
        snapshot.Checks.Add(new PeriodCloseWorkbenchCheck
        {
            Severity = "Warning",
            Result = "Fail",
        });
        snapshot.Checks.Add(new PeriodCloseWorkbenchCheck
        {
            Severity = "Blocker",
            Result = "Pass",
        });
        Check(
            snapshot.BlockerFailureCount == 1,
            "Month-end blocker counter failed.");
    }

    /// <summary>
    /// There is no aggregation: the first false condition throws, and the checks after it in Run
    /// never execute.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}

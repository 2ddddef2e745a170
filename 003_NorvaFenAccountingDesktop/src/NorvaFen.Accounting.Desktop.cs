/*
 * Self-check gates and small support types for the accounting desktop. They cover a layout check
 * that the automatic-import window keeps its Stop button on screen, and a scripted run of
 * NorvafenAutomaticImport against stubbed batch functions. The file also reads build identity,
 * parses the design-preview flag, seeds a disposable temp fixture, and maps the dashboard. Every
 * self-test throws InvalidOperationException at its first failed expectation, and the async runs
 * are awaited by blocking. The only shared value is PreparedCheckpoint, which many versioned tests
 * read through IsCheckpointAtLeast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using WpfApplication = System.Windows.Application;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using Microsoft.Data.Sqlite;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>Deterministic layout gate for Stop visibility; no network import.</summary>
    public static class AccountingAutomaticImportSelfTest
    {
        /// <summary>
        /// Checks nine combinations, three widths at three scales, each on a fresh window that is
        /// measured and arranged but never shown. For each one it requires the Stop button to be
        /// docked at the bottom, focusable, enabled, and fully inside the viewport height.
        /// </summary>
        public static void VerifyLayout()
        {
            double[] widths = { 940, 1366, 1920 };
            double[] scales = { 1, 1.25, 1.5 };
            foreach (double width in widths)
            {
                foreach (double scale in scales)
                {
                    // The start callback throws, so anything that tries to start an import while
                    // the layout is built fails this gate instead of touching a source.
                    Window window = AccountingWorkspacePresenter.CreateAutomaticImportWindow(
                        new NorvafenDatabaseConnectionRow { DisplayName = "QA layout", SourceOutboxMaxId = 360591 },
                        () => throw new InvalidOperationException("Layout test must not start an import."));
                    // The casts assume the window content is a DockPanel whose first child is the
                    // Stop button; any other arrangement throws InvalidCastException.
                    var root = (DockPanel)window.Content;
                    var stop = (Button)root.Children[0];
                    // Width and height come from the scaled screen, capped at 644 by 440. For
                    // example, 940 at 1.5 gives min(644, 586.67) by min(440, 353.33); 1920 at 1
                    // gives 644 by min(440, 560), which is 440. Height depends only on scale.
                    Size viewport = new Size(Math.Min(644, width / scale - 40), Math.Min(440, 620 / scale - 60));
                    root.Measure(viewport);
                    root.Arrange(new Rect(viewport));
                    root.UpdateLayout();
                    // Returns the Stop button's top-left corner in root coordinates, so the bounds
                    // check below works in the same space as the viewport.
                    Point location = stop.TranslatePoint(new Point(), root);
                    // The extra 1 unit of height tolerates fractional layout rounding at
                    // non-integer scales.
                    Demand(DockPanel.GetDock(stop) == Dock.Bottom && stop.Focusable && stop.IsEnabled
                        && location.Y >= 0 && location.Y + stop.ActualHeight <= viewport.Height + 1,
                        "Stop must remain visible/focusable at Compact/Standard/Wide and 100/125/150% equivalent viewport sizes.");
                    // Each window is closed within its own iteration, so none outlives its
                    // measurement.
                    window.Close();
                }
            }
        }

        /// <summary>
        /// Runs each importer scenario in turn, each with a fresh NorvafenAutomaticImport built
        /// around a stub batch function. Each expected State string and counter is the behaviour
        /// the importer has to keep.
        /// </summary>
        public static void Run()
        {
            // Successful multi-packet run: exactly the durable cursor advances; skipped packets do not block it.
            int calls = 0;
            // The calls counter drives the stub and also proves how many times the importer pulled
            // a batch.
            var auto = new NorvafenAutomaticImport(() =>
            {
                calls++;
                // Traced: call 1 reads 0 to 200 with 200 skipped, call 2 reads 200 to 400 with 200
                // skipped, and call 3 reads 400 to 600 with 0 skipped and marks the end. The
                // totals are read 600, skipped 400 and received 200.
                return Batch((calls - 1) * 200, calls * 200, 600, calls < 3 ? 200 : 0, calls == 3);
            });
            // The result carries totals summed over all batches, not just the last one, as the
            // Read and Skipped checks show.
            NorvafenAutomaticImportProgress progress = auto.RunAsync(0, 600).GetAwaiter().GetResult();
            Demand(progress.State == "Completed" && calls == 3 && progress.Read == 600 && progress.Skipped == 400 && progress.Received == 200,
                "Technical-only packets must advance automatically without losing the native accounting packet.");

            // Stop is observed between packets; the current returned batch remains represented by cursor after it.
            long durableCursor = 0;
            // The stub cancels the token after producing its batch. Stopped with Cursor 200
            // therefore means cancellation is checked between batches, after the returned batch
            // has been applied.
            using (var stop = new CancellationTokenSource())
            {
                auto = new NorvafenAutomaticImport(() =>
                {
                    durableCursor = 200;
                    stop.Cancel();
                    return Batch(0, 200, 400);
                });
                progress = auto.RunAsync(0, 400, null, stop.Token).GetAwaiter().GetResult();
                Demand(progress.State == "Stopped" && progress.Cursor == 200 && durableCursor == 200,
                    "Stop must retain the in-flight committed packet.");
            }

            // Resume begins exactly at the persisted cursor; a catch-up pass can complete in the same loop.
            auto = new NorvafenAutomaticImport(() => Batch(durableCursor, 400, 400, 0, true));
            // Resumes from the saved cursor 200. Read 200 shows that counts belong to this run
            // only, not to the earlier stopped run.
            progress = auto.RunAsync(durableCursor, 400).GetAwaiter().GetResult();
            Demand(progress.State == "Completed" && progress.Read == 200, "Resume must start at the saved cursor.");

            // Bounded waiting is not completion and preserves the current source head for cumulative percentage.
            calls = 0;
            // The first two pulls report WaitingForSource and the third returns a finishing batch.
            // The millisecond and one-second TimeSpans keep the waiting short enough for a
            // self-test.
            auto = new NorvafenAutomaticImport(
                () => ++calls < 3 ? new NorvafenDatabaseImportBatchResult { WaitingForSource = true, SourceOutboxMaxId = 200 } : Batch(0, 200, 200, 0, true),
                TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(1));
            progress = auto.RunAsync(0, 200).GetAwaiter().GetResult();
            // Batches == 1 shows that waiting responses are not counted as batches.
            Demand(progress.State == "Completed" && calls == 3 && progress.Batches == 1, "Empty relay must wait for the source, not finish.");
            // The stub never stops waiting and never sets SourceOutboxMaxId. With the tighter 10
            // ms bound the run must end as WaitingForSource and keep 400 from the call as
            // SourceMaximum.
            auto = new NorvafenAutomaticImport(() => new NorvafenDatabaseImportBatchResult { WaitingForSource = true }, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(10));
            progress = auto.RunAsync(0, 400).GetAwaiter().GetResult();
            Demand(progress.State == "WaitingForSource" && progress.SourceMaximum == 400, "Bounded idle pause must preserve the known backlog.");

            // Genuine transport/provenance failure is terminal and is not blindly retried by the importer.
            calls = 0;
            // The stub throws on every call; calls == 1 with a Failed result means the exception
            // becomes a terminal state instead of being retried or rethrown.
            auto = new NorvafenAutomaticImport(() => { calls++; throw new InvalidOperationException("test disconnect"); });
            progress = auto.RunAsync(0, 400).GetAwaiter().GetResult();
            Demand(progress.State == "Failed" && calls == 1, "Network/identity failure must not be blindly retried.");

            // Defensive: a non-waiting batch that does not advance the durable cursor is a real provenance failure.
            Func<NorvafenDatabaseImportBatchResult> noAdvance = () => new NorvafenDatabaseImportBatchResult { SourceOutboxMaxId = 400 };
            // The stub returns CursorBefore and CursorAfter both 0 and is not waiting. The
            // importer must report Failed rather than pull the same position forever.
            auto = new NorvafenAutomaticImport(noAdvance);
            progress = auto.RunAsync(0, 400).GetAwaiter().GetResult();
            Demand(progress.State == "Failed", "Non-waiting cursor stall must not loop forever.");

            // ReachedEnd only means this page is short; it cannot truncate a known larger one-way source journal.
            Func<NorvafenDatabaseImportBatchResult> shortPageBeforeTail = () => Batch(0, 200, 400, 0, true);
            // The page reads 0 to 200 and sets ReachedEnd, but the caller knows of 400. Ending at
            // 200 must count as Failed, not Completed.
            auto = new NorvafenAutomaticImport(shortPageBeforeTail);
            progress = auto.RunAsync(0, 400).GetAwaiter().GetResult();
            Demand(progress.State == "Failed", "ReachedEnd flag alone cannot truncate a known larger source journal.");

            // Re-entrancy guard.
            using (var release = new ManualResetEventSlim())
            {
                // The first run blocks inside the stub until release is set. RunAsync must
                // therefore return before running the stub to completion on this thread, or this
                // test would hang.
                auto = new NorvafenAutomaticImport(() => { release.Wait(); return Batch(0, 200, 200, 0, true); });
                Task<NorvafenAutomaticImportProgress> first = auto.RunAsync(0, 200);
                bool rejected = false;
                // The second run on the same instance must throw InvalidOperationException while
                // the first is in flight. The finally block releases the first run whether or not
                // that happens.
                try { auto.RunAsync(0, 200).GetAwaiter().GetResult(); }
                catch (InvalidOperationException) { rejected = true; }
                finally { release.Set(); }
                Demand(first.GetAwaiter().GetResult().State == "Completed" && rejected, "Concurrent run must be rejected.");
            }
        }
        /// <summary>
        /// Builds a consistent batch result: Read is after minus before, and Received is Read minus
        /// skipped. For example, Batch(0, 200, 600, 200) gives Read 200, Received 0 and Skipped
        /// 200.
        /// </summary>
        private static NorvafenDatabaseImportBatchResult Batch(long before, long after, long maximum, int skipped = 0, bool end = false)
        {
            return new NorvafenDatabaseImportBatchResult
            {
                CursorBefore = before,
                CursorAfter = after,
                SourceOutboxMaxId = maximum,
                ReadCount = (int)(after - before),
                ReceivedCount = (int)(after - before) - skipped,
                SkippedCount = skipped,
                ReachedEnd = end
            };
        }
        /// <summary>
        /// Converts a failed expectation into an exception carrying the message, which ends the
        /// current self-test at its first failure.
        /// </summary>
        private static void Demand(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException(message);
        }
    }
    /// <summary>Prepared release-candidate identity. Runtime verification reads actual assembly metadata.</summary>
    public static class AccountingBuildIdentity
    {
        /// <summary>
        /// The constant parses with System.Version as major 0, minor 402, so later comparisons
        /// treat 402 as a whole number, not a decimal fraction.
        /// </summary>
        public const string PreparedCheckpoint = "0.402";
        /// <summary>
        /// Returns false when either string fails to parse, including null or empty input.
        /// Components compare numerically, so "0.318" is at most 0.402 and passes. "0.402.0" fails,
        /// because an undefined build component counts as lower than 0.
        /// </summary>
        public static bool IsCheckpointAtLeast(string minimum)
        {
            Version current;
            Version target;
            return System.Version.TryParse(PreparedCheckpoint, out current)
                && System.Version.TryParse(minimum, out target)
                && current.CompareTo(target) >= 0;
        }
        /// <summary>
        /// Reads the version stored in the running assembly's metadata, or an empty string when
        /// none is present.
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                Version version = typeof(AccountingBuildIdentity).Assembly.GetName().Version;
                return version == null ? string.Empty : version.ToString();
            }
        }
        public static string FileVersion
        {
            get
            {
                // An assembly without a file location yields an empty string here instead of
                // calling GetVersionInfo on an empty path.
                string path = typeof(AccountingBuildIdentity).Assembly.Location;
                return string.IsNullOrWhiteSpace(path) ? string.Empty : FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty;
            }
        }
        public static string InformationalVersion
        {
            get
            {
                // Returns an empty string when the assembly carries no informational-version
                // attribute.
                AssemblyInformationalVersionAttribute attribute = typeof(AccountingBuildIdentity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return attribute == null ? string.Empty : attribute.InformationalVersion;
            }
        }
    }

    /// <summary>Source-only native desktop options parsed by the isolated launcher.</summary>
    public sealed class AccountingDesignPreviewOptions
    {
        public bool Enabled { get; set; }
    }

    public static class AccountingDesignPreviewCommandLine
    {
        /// <summary>
        /// A null array is treated as empty. Only an exact case-insensitive "--design-preview"
        /// turns the preview on; any other argument is ignored, and repeating the flag changes
        /// nothing.
        /// </summary>
        public static AccountingDesignPreviewOptions Parse(string[] args)
        {
            var options = new AccountingDesignPreviewOptions();
            foreach (string raw in args ?? new string[0])
            {
                if (string.Equals(raw, "--design-preview", StringComparison.OrdinalIgnoreCase))
                    options.Enabled = true;
            }
            return options;
        }
    }

    /// <summary>
    /// Carries the temp root that was created and the runtime composed over the database inside it.
    /// </summary>
    public sealed class AccountingDesignPreviewResult
    {
        public string RootPath { get; set; }
        public AccountingRuntimeComposition Runtime { get; set; }
    }

    /// <summary>
    /// Creates an ordinary seeded source fixture. It is not a release-candidate
    /// acceptance run and remains fail-closed for compiler/staging attestation.
    /// </summary>
    public static class AccountingDesignPreviewRunner
    {
        /// <summary>
        /// Used both to name new preview roots and, in IsDisposableRoot, to recognise them, so the
        /// two must stay in step.
        /// </summary>
        private const string RootPrefix = "NorvaFen-Accounting-DesignPreview-v";

        /// <summary>
        /// Seeds a new uniquely named temp root by running the workspace smoke runner in it. It
        /// then composes the runtime over the Accounting.db in that root, and throws with the
        /// report path if seeding did not pass.
        /// </summary>
        public static AccountingDesignPreviewResult Prepare()
        {
            // The folder name is the prefix, "0.402-", and a dash-free GUID. IsDisposableRoot
            // checks only the prefix, so roots from any checkpoint match.
            string root = Path.Combine(Path.GetTempPath(),
                RootPrefix + "0.402-" + Guid.NewGuid().ToString("N"));
            AccountingWorkspaceSmokeResult seeded = AccountingWorkspaceSmokeRunner.Run(
                new AccountingWorkspaceSmokeOptions
                {
                    Enabled = true,
                    RootPath = root,
                    ReportPath = Path.Combine(root, "design-preview-fixture.txt"),
                    PdfSamplePath = Path.Combine(root, "design-preview-document.pdf")
                });
            if (!seeded.Passed)
                throw new InvalidOperationException("Design-preview fixture did not pass workspace smoke. Report: "
                    + seeded.ReportPath);
            return new AccountingDesignPreviewResult
            {
                RootPath = root,
                Runtime = AccountingRuntimeComposition.Create(Path.Combine(root, "Accounting.db"))
            };
        }

        /// <summary>
        /// True only for a path strictly below the temp directory whose last segment starts with
        /// RootPrefix. The temp directory itself fails, because the prefix includes a trailing
        /// separator. A nested folder passes, since only the final name is checked.
        /// </summary>
        public static bool IsDisposableRoot(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Trailing separators are trimmed so that a root given with a final slash still yields
            // its folder name from GetFileName.
            string full = Path.GetFullPath(value)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string tempRoot = Path.GetFullPath(Path.GetTempPath())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string tempPrefix = tempRoot + Path.DirectorySeparatorChar;
            return full.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase) &&
                   Path.GetFileName(full).StartsWith(RootPrefix, StringComparison.Ordinal);
        }
    }

    public static class AccountingDesktopDashboardMapper
    {
        /// <summary>
        /// Copies the operational dashboard into the desktop snapshot and throws for null input.
        /// Some fields change names: AsOfLocal becomes AccountingDateLocal, the Month* totals
        /// become plain Revenue, Expense and NetResult, and CanAttemptPeriodClose becomes
        /// CanAttemptClose.
        /// </summary>
        public static AccountingDashboardSnapshot Map(AccountingOperationalDashboard value)
        {
            if (value == null) throw new ArgumentNullException("value");
            return new AccountingDashboardSnapshot
            {
                OrganizationId = value.OrganizationId,
                OrganizationName = value.OrganizationName,
                AccountingDateLocal = value.AsOfLocal,
                CashBalanceMinor = value.CashBalanceMinor,
                BankBalanceMinor = value.BankBalanceMinor,
                CustomerReceivableMinor = value.CustomerReceivableMinor,
                SupplierPayableMinor = value.SupplierPayableMinor,
                RevenueMinor = value.MonthRevenueMinor,
                ExpenseMinor = value.MonthExpenseMinor,
                NetResultMinor = value.MonthNetResultMinor,
                DraftDocuments = value.DraftDocuments,
                UnresolvedBankLines = value.UnresolvedBankLines,
                UnresolvedIntegrationEvents = value.UnresolvedIntegrationEvents,
                ReviewBlockers = value.ReviewBlockers,
                PeriodOpen = value.PeriodOpen,
                CanAttemptClose = value.CanAttemptPeriodClose
            };
        }
    }

    public static class AccountingDesktopV017SelfTest
    {
        /// <summary>
        /// Runs three checks in order, and the first failure stops the rest.
        /// </summary>
        public static void Run()
        {
            NavigationUnique();
            KeyboardRoutes();
            DashboardBadges();
        }
        /// <summary>
        /// Keys are compared ordinally, so keys that differ only in case count as distinct.
        /// </summary>
        private static void NavigationUnique()
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (AccountingNavigationItem item in AccountingNavigationRegistry.CreateDefault())
                if (!keys.Add(item.Key))
                    throw new InvalidOperationException("Duplicate accounting navigation key: " + item.Key);
        }
        private static void KeyboardRoutes()
        {
            // Pins the F6 shortcut to the TrialBalance target and the accept and cancel
            // conventions to Enter and Escape.
            if (AccountingKeyboardPolicy.ResolveNavigationTarget("F6") != "TrialBalance")
                throw new InvalidOperationException("F6 routing changed.");
            if (!AccountingKeyboardPolicy.IsStandardAcceptKey("Enter")
                || !AccountingKeyboardPolicy.IsStandardCancelKey("Escape"))
                throw new InvalidOperationException("Keyboard convention changed.");
        }
        private static void DashboardBadges()
        {
            // The snapshot sets drafts, unresolved bank lines, unresolved integration events and a
            // period that cannot be closed. The policy must turn these into at least four
            // indicators.
            IList<AccountingDashboardIndicator> indicators = AccountingDashboardStatusPolicy.Build(
                new AccountingDashboardSnapshot
                {
                    PeriodOpen = true,
                    DraftDocuments = 1,
                    UnresolvedBankLines = 2,
                    UnresolvedIntegrationEvents = 3,
                    CanAttemptClose = false
                });
            if (indicators.Count < 4)
                throw new InvalidOperationException("Dashboard lost accounting attention indicators.");
        }
    }


    public static class AccountingDesktopV060SelfTest
    {
        /// <summary>
        /// Requires the catalog to hold at least 50 cases, each with an ordinally unique Id.
        /// </summary>
        public static void Run()
        {
            IList<AccountingSelfTestCase> cases = AccountingSelfTestCatalog.Create();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (cases.Count < 50)
                throw new InvalidOperationException("Unified Accounting self-test catalog is unexpectedly small.");
            foreach (AccountingSelfTestCase item in cases)
                if (!ids.Add(item.Id))
                    throw new InvalidOperationException("Duplicate Accounting self-test id: " + item.Id);
        }
    }
    public static class AccountingDesktopV061SelfTest
    {
        /// <summary>
        /// Checks only that the checkpoint constant is present, not its value.
        /// </summary>
        public static void Run()
        {
            if (String.IsNullOrWhiteSpace(AccountingBuildIdentity.PreparedCheckpoint))
                throw new InvalidOperationException("Prepared Accounting checkpoint identity is missing.");
        }
    }
    public static class AccountingDesktopV062SelfTest
    {
        public static void Run()
        {
            // Proves that Passed is worked out from the items: it is true with one passing
            // required item and turns false once a failing required item is added.
            var report = new AccountingRuntimePreflightReport();
            report.Items.Add(new AccountingRuntimePreflightItem { Code = "X", Required = true, Passed = true, Message = "ok" });
            if (!report.Passed) throw new InvalidOperationException("Runtime preflight pass policy changed.");
            report.Items.Add(new AccountingRuntimePreflightItem { Code = "Y", Required = true, Passed = false, Message = "fail" });
            if (report.Passed) throw new InvalidOperationException("Required runtime preflight failure was ignored.");
        }
    }

    public static class AccountingDesktopV064SelfTest
    {
        public static void Run()
        {
            // All three options must come from one call: the acceptance flag, the keep-database
            // flag, and a report path taken from the "=" form.
            AccountingAcceptanceOptions options = AccountingAcceptanceCommandLine.Parse(
                new[] { "--acceptance", "--keep-acceptance-db", "--report=acceptance.txt" });
            if (!options.Enabled || !options.KeepDatabase || String.IsNullOrWhiteSpace(options.ReportPath))
                throw new InvalidOperationException("Acceptance command-line parsing changed.");
        }
    }

    public static class AccountingDesktopV065SelfTest
    {
        public static void Run()
        {
            // Each run uses a new GUID-named database path in the temp directory, so runs do not
            // share a file.
            AccountingRuntimeComposition runtime = AccountingRuntimeComposition.Create(Path.Combine(
                Path.GetTempPath(), "norvafen-accounting-composition-selftest-" + Guid.NewGuid().ToString("N") + ".db"));
            if (runtime.PostingHandlers == null || runtime.StocktakeAdjustments == null || runtime.DatabaseAcceptance == null)
                throw new InvalidOperationException("Accounting runtime composition is incomplete.");
        }
    }

    public static class AccountingDesktopV084SelfTest
    {
        public static void Run()
        {
            // Net book value must be gross cost minus accumulated depreciation: 100 minus 20 gives
            // 80.
            IList<FixedAssetWorkbenchRowViewModel> rows = FixedAssetWorkbenchMapper.Map(new[]
            {
                new FixedAssetRegisterRow { Id = 1, InventoryNumber = "FA", Name = "Asset", Status = "Active", GrossCostMinor = 100, AccumulatedDepreciationMinor = 20 }
            });
            if (rows.Count != 1 || rows[0].NetBookValueMinor != 80)
                throw new InvalidOperationException("FixedAsset workbench mapping failed.");
        }
    }

    public static class AccountingDesktopV318SelfTest
    {
        public static void Run()
        {
            // This and each later versioned test also check the prepared checkpoint against their
            // own version; with "0.402", every one of them shown here passes.
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.318"))
                throw new InvalidOperationException("Current checkpoint must include the v0.318 Windows RC acceptance harness.");
            // A four-part build version for the same checkpoint must match, and the one just
            // before it must not.
            if (!AccountingWindowsAcceptanceGate.VersionMatches("0.318", "0.318.0.0"))
                throw new InvalidOperationException("v0.318 build identity must satisfy the Windows acceptance version policy.");
            if (AccountingWindowsAcceptanceGate.VersionMatches("0.318", "0.317.0.0"))
                throw new InvalidOperationException("Stale v0.317 binaries must not satisfy the v0.318 Windows acceptance version policy.");
        }
    }
    public static class AccountingDesktopV319SelfTest
    {
        public static void Run()
        {
            // Pins the two input pairs to their labels: (4, false) must give "x86" and (8, true)
            // must give "x64".
            if (!string.Equals(AccountingAcceptanceEnvironment.ArchitectureLabel(4, false), "x86", StringComparison.Ordinal))
                throw new InvalidOperationException("x86 acceptance environment label changed.");
            if (!string.Equals(AccountingAcceptanceEnvironment.ArchitectureLabel(8, true), "x64", StringComparison.Ordinal))
                throw new InvalidOperationException("x64 acceptance environment label changed.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.319"))
                throw new InvalidOperationException("Current checkpoint must include v0.319 behavior.");
        }
    }
    public static class AccountingDesktopV320SelfTest
    {
        public static void Run()
        {
            if (!AccountingNetFrameworkDetector.IsWindowsPlatform(PlatformID.Win32NT))
                throw new InvalidOperationException("Windows platform policy changed.");
            if (AccountingNetFrameworkDetector.IsWindowsPlatform(PlatformID.Unix))
                throw new InvalidOperationException("Unix must not satisfy Windows RC acceptance.");
            // 528040 and 528039 sit on either side of the 4.8 boundary the messages name, so this
            // pins the exact cut-off.
            if (!AccountingNetFrameworkDetector.IsNet48OrLater(528040))
                throw new InvalidOperationException(".NET Framework 4.8 minimum release must pass.");
            if (AccountingNetFrameworkDetector.IsNet48OrLater(528039))
                throw new InvalidOperationException("Pre-4.8 framework release must fail.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.320"))
                throw new InvalidOperationException("Current checkpoint must include v0.320 behavior.");
        }
    }
    public static class AccountingDesktopV321SelfTest
    {
        public static void Run()
        {
            // As the messages state, machine value 332 must count as x86 and 34404 must not.
            if (!AccountingPeArchitecture.IsX86Machine(332))
                throw new InvalidOperationException("PE x86 machine policy changed.");
            if (AccountingPeArchitecture.IsX86Machine(34404))
                throw new InvalidOperationException("x64 PE must not satisfy x86 RC payload policy.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.321"))
                throw new InvalidOperationException("Current checkpoint must include v0.321 behavior.");
        }
    }
    public static class AccountingDesktopV322SelfTest
    {
        public static void Run()
        {
            var payload = new List<AccountingRuntimePayloadItem>
            {
                new AccountingRuntimePayloadItem { Name = "a.dll", Exists = true, SizeBytes = 10, Sha256 = new string('a', 64) }
            };
            // Fingerprinting the same list twice must give identical output that passes the
            // SHA-256 format check.
            string first = AccountingRuntimePayloadInspector.AggregateFingerprint(payload);
            string second = AccountingRuntimePayloadInspector.AggregateFingerprint(payload);
            if (!AccountingRuntimePayloadInspector.IsSha256(first) || !string.Equals(first, second, StringComparison.Ordinal))
                throw new InvalidOperationException("Runtime payload fingerprint must be deterministic SHA-256.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.322"))
                throw new InvalidOperationException("Current checkpoint must include v0.322 behavior.");
        }
    }
    public static class AccountingDesktopV323SelfTest
    {
        public static void Run()
        {
            // The expected value is the SHA-256 digest of "abc" in lowercase hex, which pins both
            // the hashing and the hex formatting.
            if (!string.Equals(AccountingAcceptanceReportWriter.Sha256Text("abc"),
                "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                StringComparison.Ordinal))
                throw new InvalidOperationException("Acceptance evidence SHA-256 helper changed.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.323"))
                throw new InvalidOperationException("Current checkpoint must include v0.323 behavior.");
        }
    }
    public static class AccountingDesktopV324SelfTest
    {
        public static void Run()
        {
            // A quote becomes backslash-quote, a backslash is doubled, and a newline becomes
            // backslash-n; other characters pass through.
            if (!string.Equals(AccountingAcceptanceJsonWriter.Escape("a\"b\\c\n"), "a\\\"b\\\\c\\n", StringComparison.Ordinal))
                throw new InvalidOperationException("Acceptance JSON escaping changed.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.324"))
                throw new InvalidOperationException("Current checkpoint must include v0.324 behavior.");
        }
    }
    public static class AccountingDesktopV325SelfTest
    {
        public static void Run()
        {
            var preflight = new AccountingRuntimePreflightReport();
            preflight.Items.Add(new AccountingRuntimePreflightItem { Code = "X86", Required = true, Passed = false });
            // Combines a failing required X86 preflight item with a version mismatch. The
            // preflight code must come first, prefixed "PREFLIGHT_", and the build mismatch must
            // appear as BUILD_IDENTITY.
            var result = new AccountingWindowsAcceptanceGateResult
            {
                Preflight = preflight,
                VersionMatchesCheckpoint = false
            };
            IList<string> codes = result.FailureCodes();
            if (codes.Count < 2 || !string.Equals(codes[0], "PREFLIGHT_X86", StringComparison.Ordinal))
                throw new InvalidOperationException("Acceptance failure-code ordering changed.");
            if (!codes.Contains("BUILD_IDENTITY"))
                throw new InvalidOperationException("Build identity failure code is missing.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.325"))
                throw new InvalidOperationException("Current checkpoint must include v0.325 behavior.");
        }
    }
    public static class AccountingDesktopV326SelfTest
    {
        public static void Run()
        {
            // The cleanup truth table: delete only when the run passed and keeping was not
            // requested, and keep failed runs either way.
            if (!AccountingAcceptanceCleanup.ShouldDelete(true, false))
                throw new InvalidOperationException("Passing disposable acceptance run must be cleaned.");
            if (AccountingAcceptanceCleanup.ShouldDelete(false, false))
                throw new InvalidOperationException("Failed acceptance evidence must be retained for diagnosis.");
            if (AccountingAcceptanceCleanup.ShouldDelete(true, true))
                throw new InvalidOperationException("Explicit KeepDatabase must retain acceptance data.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.326"))
                throw new InvalidOperationException("Current checkpoint must include v0.326 behavior.");
        }
    }
    public static class AccountingDesktopV327SelfTest
    {
        public static void Run()
        {
            // A well-formed fingerprint for the matching checkpoint passes; replacing one hash
            // with a malformed value must make it fail.
            var fingerprint = new ReleaseCandidateDatabaseFingerprint
            {
                Checkpoint = "0.327",
                SchemaObjectCount = 1,
                MigrationCount = 1,
                SchemaSha256 = new string('a', 64),
                MigrationSha256 = new string('b', 64)
            };
            if (!AccountingAcceptanceDatabaseFingerprint.Passed(fingerprint, "0.327"))
                throw new InvalidOperationException("Valid RC database fingerprint must pass.");
            fingerprint.MigrationSha256 = "bad";
            if (AccountingAcceptanceDatabaseFingerprint.Passed(fingerprint, "0.327"))
                throw new InvalidOperationException("Malformed migration fingerprint must fail.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.327"))
                throw new InvalidOperationException("Current checkpoint must include v0.327 behavior.");
        }
    }
    public static class AccountingDesktopV328SelfTest
    {
        public static void Run()
        {
            // Two fingerprints with equal counts and hashes must match, and changing only the
            // migration count must break the match.
            var left = new ReleaseCandidateDatabaseFingerprint
            {
                SchemaObjectCount = 2,
                MigrationCount = 3,
                SchemaSha256 = new string('a', 64),
                MigrationSha256 = new string('b', 64)
            };
            var right = new ReleaseCandidateDatabaseFingerprint
            {
                SchemaObjectCount = 2,
                MigrationCount = 3,
                SchemaSha256 = new string('a', 64),
                MigrationSha256 = new string('b', 64)
            };
            if (!AccountingAcceptanceDeterminism.SameFingerprint(left, right))
                throw new InvalidOperationException("Equal fresh-database fingerprints must match.");
            right.MigrationCount = 4;
            if (AccountingAcceptanceDeterminism.SameFingerprint(left, right))
                throw new InvalidOperationException("Different migration counts must break determinism.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.328"))
                throw new InvalidOperationException("Current checkpoint must include v0.328 behavior.");
        }
    }
    public static class AccountingDesktopV329SelfTest
    {
        public static void Run()
        {
            // The path contains spaces and is passed inside quotes. Parsing must strip the quotes
            // and return the full path, compared without regard to case.
            string requested = Path.Combine(Path.GetTempPath(), "NorvaFen Accounting Acceptance Root");
            AccountingAcceptanceOptions options = AccountingAcceptanceCommandLine.Parse(
                new[] { "--acceptance", "--acceptance-root=\"" + requested + "\"" });
            if (!options.Enabled || String.IsNullOrWhiteSpace(options.AcceptanceRoot))
                throw new InvalidOperationException("Acceptance-root command line option was not parsed.");
            if (!String.Equals(options.AcceptanceRoot, Path.GetFullPath(requested), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Acceptance-root path normalization changed.");
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.329"))
                throw new InvalidOperationException("Current checkpoint must include v0.329 behavior.");
        }
    }
}

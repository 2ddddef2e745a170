/*
 * Tests the non-visual logic behind the desktop screens: bank CSV parsing into a preview and an
 * import, keyboard and layout rules, navigation glyphs, period-close and document-card actions,
 * dashboard and bank-workbench counts, a real import into a fresh SQLite database, and PDF
 * rendering. Most tests call static policies directly. The CSV tests go through Parse, and its
 * preview then feeds BuildImport and the core BankStatementPolicy checks.
 */
using System;
using System.Linq;
using System.Text;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Desktop;
using Xunit;

namespace NorvaFen.Tests
{
    public class DesktopScreenTests
    {
        /// <summary>
        /// Encodes the text as UTF-8 and parses it under a fixed file name and source label, so
        /// each test supplies only the CSV text.
        /// </summary>
        private static BankStatementCsvPreview Parse(string csv) => new BankStatementCsvParser().Parse(Encoding.UTF8.GetBytes(csv), "bank.csv", "Test");

        [Fact]
        public void BankCsvWithSignedAmountsBuildsTheImport()
        {
            // This is a semicolon-delimited file with a leading byte-order mark. "1 250,00" has a
            // space as thousands separator and a comma as decimal mark, giving 125000 minor units
            // of income. "-300.25" uses a point, and its minus sign makes it 30025 of expense. The
            // quoted purpose keeps its inner semicolon.
            var preview = Parse("\uFEFFДата;Сума;Валюта;Контрагент;IBAN контрагента;Призначення;ID операції\r\n" +
                "29.08.2026;1 250,00;UAH;Покупець;UA11 1111;\"Оплата; договір 7\";TX-1\r\n" +
                "30.08.2026;-300.25;uah;Постачальник;;Оплата рахунку;TX-2\r\n");
            Assert.True(preview.CanImport);
            Assert.Equal(125000L, preview.IncomeMinor);
            Assert.Equal(30025L, preview.ExpenseMinor);
            var first = preview.ValidLines()[0];
            Assert.Equal("Оплата; договір 7", first.Purpose);
            // Spaces are removed from the counterparty IBAN, an empty IBAN becomes null, and a
            // lower-case currency is upper-cased.
            Assert.Equal("UA111111", first.CounterpartyIban);
            Assert.Equal("UAH", preview.ValidLines()[1].CurrencyCode);
            Assert.Null(preview.ValidLines()[1].CounterpartyIban);
            // The import built from the preview must pass the core import and line checks. Its
            // period here runs from the 29th to the 30th, the two line dates. It carries the whole
            // file's hash, while each line has its own source hash.
            var import = preview.BuildImport(3, 9);
            BankStatementPolicy.DemandImport(import);
            foreach (var line in preview.ValidLines()) BankStatementPolicy.DemandLine(line);
            Assert.Equal(new DateTime(2026, 8, 29), import.StatementFromLocal);
            Assert.Equal(new DateTime(2026, 8, 30), import.StatementToLocal);
            Assert.Equal(preview.FileSha256, import.SourceFileSha256);
            Assert.NotEqual(first.ExactSourceSha256, preview.ValidLines()[1].ExactSourceSha256);
        }

        [Fact]
        public void BankCsvDebitIsExpenseAndCreditIsIncome()
        {
            // A comma-delimited file with separate debit and credit columns. A debit of 10.00 is
            // an expense of 1000 and a credit of 5 is income of 500. Both dd.MM.yyyy and
            // yyyy-MM-dd dates are read.
            var preview = Parse("Дата,Дебет,Кредит,Валюта\n29.08.2026,10.00,,UAH\n2026-08-30,,5,UAH\n");
            Assert.Equal(new[] { "Expense", "Income" }, preview.ValidLines().Select(x => x.Direction));
            Assert.Equal(1000L, preview.ExpenseMinor);
            Assert.Equal(500L, preview.IncomeMinor);
        }

        [Fact]
        public void BankCsvRefusesBadRowsAndBlocksTheWholeFile()
        {
            // Four of the five rows are refused: an amount with three digits after the point, 31
            // February, a zero amount, and the two-letter currency UA. A single bad row blocks the
            // whole file, so CanImport is false and BuildImport throws even though a valid row
            // remains.
            var preview = Parse("Дата;Сума;Валюта\n29.08.2026;1.234;UAH\n31.02.2026;5,00;UAH\n29.08.2026;0,00;UAH\n29.08.2026;5,00;UA\n29.08.2026;5,00;UAH\n");
            Assert.Equal(4, preview.InvalidCount);
            Assert.Equal(1, preview.ValidCount);
            Assert.All(preview.Rows.Take(4), x => Assert.False(string.IsNullOrWhiteSpace(x.Error)));
            Assert.False(preview.CanImport);
            Assert.Throws<InvalidOperationException>(() => preview.BuildImport(1, 1));
            // A row with both debit and credit filled cannot be imported. A header without any
            // amount column sets a file-level error, and empty input cannot be imported either.
            var both = Parse("Дата;Дебет;Кредит;Валюта\n29.08.2026;1,00;2,00;UAH\n");
            Assert.False(both.CanImport);
            var noAmount = Parse("Дата;Валюта\n29.08.2026;UAH\n");
            Assert.False(noAmount.CanImport);
            Assert.False(string.IsNullOrWhiteSpace(noAmount.Error));
            Assert.False(Parse("").CanImport);
        }

        [Fact]
        public void FunctionKeysOpenTheScreensOfTheirHints()
        {
            // F1, F3 and F6 map to screen keys, and an unmapped key such as F11, or an empty
            // string, gives null. Enter is the accept key and does not count as cancel.
            Assert.Equal("Dashboard", AccountingKeyboardPolicy.ResolveNavigationTarget("F1"));
            Assert.Equal("Help", AccountingKeyboardPolicy.ResolveNavigationTarget("F3"));
            Assert.Equal("TrialBalance", AccountingKeyboardPolicy.ResolveNavigationTarget("F6"));
            Assert.Null(AccountingKeyboardPolicy.ResolveNavigationTarget("F11"));
            Assert.Null(AccountingKeyboardPolicy.ResolveNavigationTarget(""));
            Assert.True(AccountingKeyboardPolicy.IsStandardAcceptKey("Enter") && AccountingKeyboardPolicy.IsStandardCancelKey("Escape"));
            Assert.False(AccountingKeyboardPolicy.IsStandardCancelKey("Enter"));
        }

        [Fact]
        public void LayoutBreakpointsAndSidebar()
        {
            // 1099.99 is still Compact and 1100 is Standard, so that boundary sits exactly at
            // 1100; 1440 is Wide. The sidebar is 224 wide at 1600, but 60 at 1000 or whenever the
            // second argument is true.
            Assert.Equal(AccountingWorkspaceLayoutMode.Compact, AccountingResponsiveLayoutPolicy.Resolve(1099.99));
            Assert.Equal(AccountingWorkspaceLayoutMode.Standard, AccountingResponsiveLayoutPolicy.Resolve(1100));
            Assert.Equal(AccountingWorkspaceLayoutMode.Wide, AccountingResponsiveLayoutPolicy.Resolve(1440));
            Assert.Equal(224, AccountingResponsiveLayoutPolicy.SidebarWidth(1600, false));
            Assert.Equal(60, AccountingResponsiveLayoutPolicy.SidebarWidth(1000, false));
            Assert.Equal(60, AccountingResponsiveLayoutPolicy.SidebarWidth(1600, true));
        }

        [Fact]
        public void EveryScreenHasItsOwnGlyphAndAUniqueKey()
        {
            // The default registry has 19 distinct keys, every key needs a dedicated glyph, and no
            // two items share one. Payroll has no glyph, so it cannot be one of the registered
            // keys.
            var items = AccountingNavigationRegistry.CreateDefault();
            Assert.Equal(19, items.Select(x => x.Key).Distinct().Count());
            Assert.All(items, x => Assert.True(AccountingNavigationVisualPolicy.HasDedicatedGlyph(x.Key)));
            Assert.Equal(items.Count, items.Select(x => x.IconGlyph).Distinct().Count());
            Assert.False(AccountingNavigationVisualPolicy.HasDedicatedGlyph("Payroll"));
        }

        [Fact]
        public void MonthEndActionsFollowThePeriodStateAndChecksLeadToTheirScreens()
        {
            // Each action depends on the period state: open from Missing, close from Open, and
            // reopen from Closed. Acceptance also needs close evidence that is current rather than
            // superseded by a reopen.
            Assert.True(AccountingPeriodCloseWorkbenchPolicy.CanOpen("Missing") && !AccountingPeriodCloseWorkbenchPolicy.CanOpen("Open"));
            Assert.True(AccountingPeriodCloseWorkbenchPolicy.CanAttemptClose("Open") && !AccountingPeriodCloseWorkbenchPolicy.CanAttemptClose("Closed"));
            Assert.True(AccountingPeriodCloseWorkbenchPolicy.CanCaptureAcceptance("Closed", "CurrentCloseEvidence"));
            Assert.False(AccountingPeriodCloseWorkbenchPolicy.CanCaptureAcceptance("Closed", "SupersededByReopen"));
            Assert.True(AccountingPeriodCloseWorkbenchPolicy.CanReopen("Closed") && !AccountingPeriodCloseWorkbenchPolicy.CanReopen("Open"));
            // Each close-check code leads to the screen where it is resolved, and a null code
            // falls back to PeriodClose.
            Assert.Equal("Integration", AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("INTEGRATION_PENDING"));
            Assert.Equal("Documents", AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("DRAFT_DOCUMENTS"));
            Assert.Equal("CashBank", AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("BANK_RECONCILIATION"));
            Assert.Equal("TrialBalance", AccountingPeriodCloseWorkbenchPolicy.NavigationTarget("GLOBAL_TRIAL_BALANCE"));
            Assert.Equal("PeriodClose", AccountingPeriodCloseWorkbenchPolicy.NavigationTarget(null));
        }

        [Fact]
        public void DashboardShowsEachAttentionSignal()
        {
            // With the period open and drafts, bank lines and integration events all non-zero, the
            // indicators come out in this order.
            var indicators = AccountingDashboardStatusPolicy.Build(new AccountingDashboardSnapshot { PeriodOpen = true, DraftDocuments = 1, UnresolvedBankLines = 2, UnresolvedIntegrationEvents = 3 });
            Assert.Equal(new[] { "PERIOD", "DRAFTS", "BANK", "INTEGRATION" }, indicators.Select(x => x.Code));
        }

        [Fact]
        public void BankWorkbenchCountsAttentionPostedAndTotals()
        {
            // AttentionCount takes the Imported line and the Posted line without verified
            // evidence, giving 2. PostedCount takes only the posted line with evidence, giving 1.
            // The totals ignore state: income 700, expense 300 + 50 = 350.
            var snapshot = new BankWorkbenchSnapshot();
            snapshot.Lines.Add(new BankWorkbenchLine { LineState = "Imported", Direction = "Income", AmountMinor = 700 });
            snapshot.Lines.Add(new BankWorkbenchLine { LineState = "Posted", HasVerifiedEvidence = true, Direction = "Expense", AmountMinor = 300 });
            snapshot.Lines.Add(new BankWorkbenchLine { LineState = "Posted", Direction = "Expense", AmountMinor = 50 });
            Assert.Equal(2, snapshot.AttentionCount);
            Assert.Equal(1, snapshot.PostedCount);
            Assert.Equal(700, snapshot.IncomeMinor);
            Assert.Equal(350, snapshot.ExpenseMinor);
        }

        [Fact]
        public void DocumentCardActionsAndReversalTarget()
        {
            // A draft from the Manual source of type GoodsReceipt can be edited, but a
            // Norvafen-sourced draft or a RetailSale draft cannot. A posted document can be
            // reversed but not posted again.
            Assert.True(AccountingDocumentWorkbenchPolicy.CanEdit("Draft", "Manual", "GoodsReceipt"));
            Assert.False(AccountingDocumentWorkbenchPolicy.CanEdit("Draft", "Norvafen", "GoodsReceipt"));
            Assert.False(AccountingDocumentWorkbenchPolicy.CanEdit("Draft", "Manual", "RetailSale"));
            Assert.True(AccountingDocumentWorkbenchPolicy.CanReverse("Posted") && !AccountingDocumentWorkbenchPolicy.CanPost("Posted"));
            var detail = new AccountingDocumentDetail();
            // Entry 5 reverses entry 2, so with only entry 5 present no original is found and the
            // lookup throws. Adding entry 7, a posted entry that reverses nothing, makes 7 the
            // answer.
            detail.JournalEntries.Add(new AccountingJournalEntryDetail { Id = 5, State = "Posted", ReversesEntryId = 2 });
            Assert.Throws<InvalidOperationException>(() => AccountingDocumentWorkbenchPolicy.FindOriginalPostedJournalEntryId(detail));
            detail.JournalEntries.Add(new AccountingJournalEntryDetail { Id = 7, State = "Posted" });
            Assert.Equal(7, AccountingDocumentWorkbenchPolicy.FindOriginalPostedJournalEntryId(detail));
        }

        [Fact]
        public void BankCsvImportsOnceIntoTheBankWorkbench()
        {
            // Each run gets its own temporary folder with a fresh migrated database, an
            // organization and a bank account. Pooled SQLite connections are cleared before the
            // folder is deleted, because a pooled connection can keep the database file open.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norvafen-screen-test-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            try
            {
                var now = new DateTime(2026, 8, 31, 9, 0, 0, DateTimeKind.Utc);
                var runtime = AccountingRuntimeComposition.Create(System.IO.Path.Combine(folder, "Accounting.db"));
                runtime.Migrations.ApplyPending(now);
                long organization = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft { DisplayName = "ФОП Тест", LegalName = "ФОП Тест", LegalForm = "FOP", TaxId = "0000000000", DefaultCurrencyCode = "UAH" }, "test", null, now);
                long bank = runtime.MoneyDirectory.CreateBank(new BankAccountDirectoryDraft { OrganizationId = organization, Iban = "UA123456789012345678901234567", BankName = "Банк", CurrencyCode = "UAH" }, "test", null, now);
                var preview = Parse("Дата;Сума;Валюта;Контрагент;Призначення;ID операції\n30.08.2026;-250,00;UAH;Постачальник;Оплата;TX-9\n");
                // Importing the same file again a minute later is recognised: AlreadyImported is
                // set and the first import id comes back. The August 2026 workbench therefore
                // shows one import, one line needing attention and an expense of 25000.
                var first = runtime.BankStatementBatchImport.Import(preview.BuildImport(organization, bank), preview.ValidLines(), null, now);
                var again = runtime.BankStatementBatchImport.Import(preview.BuildImport(organization, bank), preview.ValidLines(), null, now.AddMinutes(1));
                Assert.False(first.AlreadyImported);
                Assert.True(again.AlreadyImported && again.ImportId == first.ImportId);
                var workbench = runtime.BankWorkbench.Load(organization, bank, 2026, 8);
                Assert.Equal(1, workbench.AttentionCount);
                Assert.Equal(25000, workbench.ExpenseMinor);
                Assert.Single(workbench.Imports);
            }
            finally { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); System.IO.Directory.Delete(folder, true); }
        }

        [Fact]
        public void DocumentPdfRendersAndNeedsTheSourceHash()
        {
            // A draft document renders to one page whose bytes start with the PDF signature, under
            // a .pdf file name. Replacing the 64-character source hash with "abc" makes rendering
            // throw.
            var document = new AccountingDocumentDetail { Id = 1, DocumentType = "ManualOperation", DocumentNumber = "M-1", Status = "Draft", CurrencyCode = "UAH", OrganizationName = "ФОП Тест", SourceKind = "Manual", DocumentDateLocal = new DateTime(2026, 8, 1), AccountingDateLocal = new DateTime(2026, 8, 1) };
            var snapshot = new AccountingDocumentPrintSnapshot { Document = document, Attachments = new AccountingDocumentAttachment[0], SourceSha256 = new string('a', 64) };
            var at = new DateTime(2026, 8, 2, 0, 0, 0, DateTimeKind.Utc);
            var first = new AccountingDocumentPdfRenderer().Render(snapshot, at);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(first.Bytes, 0, 4));
            Assert.Equal(1, first.PageCount);
            Assert.EndsWith(".pdf", first.OutputFileName);
            snapshot.SourceSha256 = "abc";
            Assert.Throws<InvalidOperationException>(() => new AccountingDocumentPdfRenderer().Render(snapshot, at));
        }
    }
}

/*
 * Stateless rules for the desktop shell. Function keys are matched against the hotkey hints of the
 * navigation registry, and window width is turned into a layout mode, a sidebar width and a page
 * margin. Navigation keys are mapped to glyphs, period-state strings decide which month-end
 * actions are allowed, and failed close-check codes are routed to the screen that resolves them.
 * Two small choice types supply their display text through ToString for selector lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Function keys open the screens whose navigation entry shows that key as its hotkey hint.
    /// </summary>
    public static class AccountingKeyboardPolicy
    {
        /// <summary>
        /// Builds a fresh default registry on every call and returns the Key of the first entry
        /// whose HotkeyHint equals the key name, ignoring case, so "f5" matches a hint of "F5". A
        /// blank name or no match gives null.
        /// </summary>
        public static string ResolveNavigationTarget(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName)) return null;
            AccountingNavigationItem item = AccountingNavigationRegistry.CreateDefault()
                .FirstOrDefault(x => string.Equals(x.HotkeyHint, keyName, StringComparison.OrdinalIgnoreCase));
            return item == null ? null : item.Key;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so both "Enter" and "Return" are accepted,
        /// but "enter" is not.
        /// </summary>
        public static bool IsStandardAcceptKey(string keyName) { return string.Equals(keyName, "Enter", StringComparison.Ordinal) || string.Equals(keyName, "Return", StringComparison.Ordinal); }

        public static bool IsStandardCancelKey(string keyName) { return string.Equals(keyName, "Escape", StringComparison.Ordinal); }
    }

    /// <summary>
    /// Widths below 1100 are Compact and force the sidebar closed; from 1440 the layout is Wide.
    /// </summary>
    public static class AccountingResponsiveLayoutPolicy
    {
        public const double CompactBelow = 1100;
        public const double WideFrom = 1440;
        public const double ExpandedSidebarWidth = 224;
        public const double CollapsedSidebarWidth = 60;

        /// <summary>
        /// CompactBelow is an exclusive bound and WideFrom an inclusive one: 1099.9 gives Compact,
        /// 1100 and 1439 give Standard, 1440 gives Wide.
        /// </summary>
        public static AccountingWorkspaceLayoutMode Resolve(double width)
        {
            if (width < CompactBelow) return AccountingWorkspaceLayoutMode.Compact;
            return width < WideFrom ? AccountingWorkspaceLayoutMode.Standard : AccountingWorkspaceLayoutMode.Wide;
        }

        public static bool MustCollapseSidebar(double width) { return Resolve(width) == AccountingWorkspaceLayoutMode.Compact; }

        /// <summary>
        /// A compact width overrides the user's choice. At width 900 with userCollapsed false the
        /// result is 60, and at 1200 it is 224 unless the user collapsed the sidebar.
        /// </summary>
        public static double SidebarWidth(double width, bool userCollapsed)
        {
            return MustCollapseSidebar(width) || userCollapsed ? CollapsedSidebarWidth : ExpandedSidebarWidth;
        }

        public static double PageMargin(AccountingWorkspaceLayoutMode mode)
        {
            // Any mode other than Wide or Standard, Compact included, gets the 10 margin.
            return mode == AccountingWorkspaceLayoutMode.Wide ? 24 : mode == AccountingWorkspaceLayoutMode.Standard ? 16 : 10;
        }
    }

    /// <summary>Segoe MDL2 Assets glyphs of the navigation entries.</summary>
    public static class AccountingNavigationVisualPolicy
    {
        /// <summary>
        /// The keys use ordinal comparison, so a lookup must match the navigation key's exact case.
        /// </summary>
        private static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Dashboard", "\uE80F" }, { "Documents", "\uE8A5" }, { "Sales", "\uE7BF" }, { "Purchases", "\uE719" },
            { "Inventory", "\uE7B8" }, { "OpeningBalances", "\uE787" }, { "CashBank", "\uE8C7" }, { "Counterparties", "\uE716" },
            { "TrialBalance", "\uE9D2" }, { "AccountCard", "\uE8A1" }, { "ProfitLoss", "\uE9D9" }, { "Settlements", "\uE8AB" },
            { "PeriodClose", "\uE72E" }, { "Integration", "\uE71B" }, { "ReviewCenter", "\uE7BA" }, { "Readiness", "\uE73E" },
            { "Access", "\uE8D7" }, { "Settings", "\uE713" }, { "Help", "\uE897" },
        };

        public static bool HasDedicatedGlyph(string key) { return key != null && Glyphs.ContainsKey(key); }

        public static string ResolveGlyph(string key)
        {
            string glyph;
            // A null or unknown key falls back to the same glyph that "Documents" uses.
            return key != null && Glyphs.TryGetValue(key, out glyph) ? glyph : "\uE8A5";
        }
    }

    /// <summary>
    /// Which month-end actions the period state allows, and which screen resolves a failed check.
    /// </summary>
    public static class AccountingPeriodCloseWorkbenchPolicy
    {
        /// <summary>
        /// Only the exact literal "Missing" allows opening, unlike the other checks, which compare
        /// against AccountingPeriodStates constants.
        /// </summary>
        public static bool CanOpen(string periodState) { return periodState == "Missing"; }

        public static bool CanPrepareFinancialPack(string periodState) { return periodState == AccountingPeriodStates.Open; }

        public static bool CanAttemptClose(string periodState) { return periodState == AccountingPeriodStates.Open; }

        public static bool CanCaptureAcceptance(string periodState, string closeEvidenceState)
        {
            // Acceptance needs both a Closed period and evidence in the "CurrentCloseEvidence"
            // state; either alone is not enough.
            return periodState == AccountingPeriodStates.Closed && closeEvidenceState == "CurrentCloseEvidence";
        }

        public static bool CanReopen(string periodState) { return periodState == AccountingPeriodStates.Closed; }

        public static string NavigationTarget(string checkCode)
        {
            // Null is treated as empty, which matches no rule and falls through to "PeriodClose".
            // The prefixes are tested top-down and the first hit wins. "BANK_X" gives CashBank,
            // the exact "DRAFT_DOCUMENTS" gives Documents, while "DRAFT_OTHER" gives PeriodClose.
            string code = checkCode ?? "";
            if (code.StartsWith("INTEGRATION", StringComparison.Ordinal)) return "Integration";
            if (code.StartsWith("DOCUMENT", StringComparison.Ordinal) || code == "DRAFT_DOCUMENTS") return "Documents";
            if (code.StartsWith("BANK", StringComparison.Ordinal) || code.StartsWith("CASH", StringComparison.Ordinal) || code.StartsWith("ACCOUNTABLE", StringComparison.Ordinal)) return "CashBank";
            if (code.StartsWith("INVENTORY", StringComparison.Ordinal)) return "Inventory";
            if (code.StartsWith("COUNTERPARTY", StringComparison.Ordinal)) return "Settlements";
            if (code == "GLOBAL_TRIAL_BALANCE" || code == "LEDGER_ENTRY_BALANCE") return "TrialBalance";
            return "PeriodClose";
        }
    }

    /// <summary>A month offered in the period selectors.</summary>
    public sealed class PeriodMonthChoice
    {
        public PeriodMonthChoice(int number) { Number = number; }
        public int Number { get; }
        /// <summary>
        /// The month name comes from the current culture. DateTimeFormatInfo.GetMonthName accepts
        /// only 1 to 13, so Number must stay in that range.
        /// </summary>
        public override string ToString() { return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Number); }
    }

    /// <summary>A stock balance offered in the inventory transfer and write-off dialog.</summary>
    public sealed class InventoryOperationBalanceChoice
    {
        public InventoryBalanceRow Balance { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// Returning Display lets list controls show the text without a display member path.
        /// </summary>
        public override string ToString() { return Display; }
    }
}

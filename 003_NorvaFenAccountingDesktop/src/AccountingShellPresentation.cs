/*
 * Supplies the shell's navigation entries and turns a dashboard snapshot into status indicators.
 * AccountingNavigationRegistry builds a fixed list, and each entry's icon comes from
 * AccountingNavigationVisualPolicy keyed by the entry's Key. AccountingDashboardStatusPolicy reads
 * an AccountingDashboardSnapshot filled elsewhere and emits indicators whose Severity is one of
 * the strings Ok, Warning or Error.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingNavigationItem
    {
        public string Key { get; set; }
        public string Section { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Holds an empty string, not null, when an entry has no hotkey.
        /// </summary>
        public string HotkeyHint { get; set; }
        public string IconGlyph { get; set; }
        /// <summary>
        /// Sort position; values in the default list are spaced and not contiguous, e.g. 45 and 47
        /// sit between 40 and 50.
        /// </summary>
        public int Order { get; set; }
        public bool IsOperational { get; set; }
    }

    public static class AccountingNavigationRegistry
    {
        /// <summary>
        /// Builds a new list on each call, so callers may edit it. Entries are already in ascending
        /// Order, and Key values and non-empty hotkeys are distinct.
        /// </summary>
        public static IList<AccountingNavigationItem> CreateDefault()
        {
            return new List<AccountingNavigationItem>
            {
                Item("Dashboard","Головне","Огляд","F1",10,false),
                Item("Documents","Операції","Документи","F2",20,true),
                Item("Sales", "Операції", "Продажі та повернення", "", 30, true),
                Item("Purchases", "Операції", "Закупівлі", "", 40, true),
                Item("Inventory", "Операції", "Склад та інвентаризація", "", 45, true),
                Item("OpeningBalances", "Операції", "Початкові залишки", "", 47, true),
                Item("CashBank","Операції","Каса і банк","F4",50,true),
                Item("Counterparties","Довідники","Контрагенти","F5",60,false),
                Item("TrialBalance","Звіти","Оборотно-сальдова відомість","F6",70,false),
                Item("AccountCard", "Звіти", "Картка рахунку", "", 80, false),
                Item("ProfitLoss","Звіти","Доходи та витрати","F7",90,false),
                Item("Settlements","Звіти","Взаєморозрахунки","F8",100,false),
                Item("PeriodClose","Період","Закриття місяця","F9",110,true),
                Item("Integration","Система","Зв'язок з NorvaFen","",120,true),
                Item("ReviewCenter","Система","Потребує уваги","",125,true),
                Item("Readiness","Система","Готовність системи","",130,false),
                Item("Access","Система","Користувачі та погодження","",135,true),
                Item("Settings","Система","Налаштування","F10",140,true),
                Item("Help","Допомога","Як користуватися","F3",150,false),
            };
        }

        /// <summary>
        /// Every entry is built here, so each IconGlyph is resolved from its Key through the visual
        /// policy rather than written as a literal.
        /// </summary>
        private static AccountingNavigationItem Item(string key, string section, string title, string hotkey, int order, bool operational)
        {
            return new AccountingNavigationItem
            {
                Key=key,
                Section=section,
                Title=title,
                HotkeyHint=hotkey,
                IconGlyph=AccountingNavigationVisualPolicy.ResolveGlyph(key),
                Order=order,
                IsOperational=operational
            };
        }
    }

    public sealed class AccountingDashboardSnapshot
    {
        public long OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public long CashBalanceMinor { get; set; }
        public long BankBalanceMinor { get; set; }
        public long CustomerReceivableMinor { get; set; }
        public long SupplierPayableMinor { get; set; }
        public long RevenueMinor { get; set; }
        public long ExpenseMinor { get; set; }
        public long NetResultMinor { get; set; }
        public int DraftDocuments { get; set; }
        public int UnresolvedBankLines { get; set; }
        public int UnresolvedIntegrationEvents { get; set; }
        public int ReviewBlockers { get; set; }
        public bool PeriodOpen { get; set; }
        public bool CanAttemptClose { get; set; }
        /// <summary>
        /// Starts as an empty list so consumers can enumerate it without a null check, unless a
        /// caller assigns null.
        /// </summary>
        public IList<AccountingReadinessItem> ReadinessItems { get; set; } = new List<AccountingReadinessItem>();
    }

    public sealed class AccountingDashboardIndicator
    {
        public string Code { get; set; }
        public string Text { get; set; }
        public string Severity { get; set; }
    }

    public static class AccountingDashboardStatusPolicy
    {
        /// <summary>
        /// PERIOD is always the first indicator: Ok when PeriodOpen, Error otherwise. DRAFTS, BANK
        /// and INTEGRATION (Warning) and REVIEW (Error) are added only for counts above zero, and
        /// CLOSE (Ok) only when CanAttemptClose. Example: PeriodOpen false, DraftDocuments 3 and
        /// everything else zero gives two items, PERIOD/Error then DRAFTS/Warning with 3 appended
        /// to its text.
        /// </summary>
        public static IList<AccountingDashboardIndicator> Build(AccountingDashboardSnapshot value)
        {
            if (value == null) throw new ArgumentNullException("value");
            var r = new List<AccountingDashboardIndicator>();
            r.Add(new AccountingDashboardIndicator{Code="PERIOD",Text=value.PeriodOpen?"Період відкритий":"Період закритий/відсутній",Severity=value.PeriodOpen?"Ok":"Error"});
            if (value.DraftDocuments > 0) r.Add(new AccountingDashboardIndicator{Code="DRAFTS",Text="Чернеток: "+value.DraftDocuments,Severity="Warning"});
            if (value.UnresolvedBankLines > 0) r.Add(new AccountingDashboardIndicator { Code = "BANK", Text = "Банк потребує уваги: " + value.UnresolvedBankLines, Severity = "Warning" });
            if (value.UnresolvedIntegrationEvents > 0)
                r.Add(new AccountingDashboardIndicator { Code = "INTEGRATION", Text = "Необроблених подій NorvaFen: " + value.UnresolvedIntegrationEvents, Severity = "Warning" });
            // REVIEW is the only count-driven indicator raised as Error rather than Warning.
            if (value.ReviewBlockers > 0) r.Add(new AccountingDashboardIndicator{Code="REVIEW",Text="Потребує уваги: "+value.ReviewBlockers,Severity="Error"});
            if (value.CanAttemptClose) r.Add(new AccountingDashboardIndicator { Code = "CLOSE", Text = "Місяць попередньо готовий до закриття", Severity = "Ok" });
            return r;
        }
    }
}

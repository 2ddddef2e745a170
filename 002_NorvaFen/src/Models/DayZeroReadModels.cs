/*
 * Plain data models for the dashboard, payroll, loyalty and promotion screens, holding values
 * filled in and read by other code. Only PayrollRule and PayrollInput carry behaviour: their
 * Validate methods throw InvalidOperationException with a user-facing message on the first failed
 * group of checks, and do not change any values. The other members are computed display strings
 * and a settings revision key.
 */
using System;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.ViewModels;
using System.Collections.Generic;
using System.Globalization;

namespace NorvaFen.Models;
public sealed class DashboardPeriodPoint { public DateTime LocalTime { get; set; } public decimal Revenue { get; set; } public decimal Cash { get; set; } public decimal Card { get; set; } public decimal Other { get; set; } public int Receipts { get; set; } }
/// <summary>
/// Each current-day figure has a Previous* counterpart for comparison. The lists start empty, so
/// readers can iterate them without a null check unless a caller assigns null.
/// </summary>
public sealed class ModernDashboardSnapshot
{
    public DateTime CapturedAt { get; set; } public CashShift? Shift { get; set; } public decimal Revenue { get; set; } public decimal Cash { get; set; } public decimal Card { get; set; } public decimal Returns { get; set; } public decimal CashBalance { get; set; } public decimal StockValue { get; set; }
    public decimal OtherPayments { get; set; } public int Receipts { get; set; } public decimal PreviousRevenue { get; set; } public decimal PreviousCash { get; set; } public decimal PreviousCard { get; set; } public int PreviousReceipts { get; set; } public int PendingDocuments { get; set; }
    public int ReviewDocuments { get; set; } public string FiscalStatus { get; set; } public string FiscalRoute { get; set; } public bool CloudEnabled { get; set; } public int CloudPendingEvents { get; set; } public CloudDaySyncState? CloudState { get; set; }
    public BackupInfo? LastBackup { get; set; }
    public List<LowStockProduct> LowStock { get; set; } = []; public List<Supplier> SupplierDebts { get; set; } = [];
    public int NegativeStockIncidents { get; set; }
    public List<DashboardPeriodPoint> Points { get; set; } = [];
}

/// <summary>
/// From is a tier's lower bound. When the rule is progressive, Validate requires the first tier to
/// start at 0 and the bounds to be strictly increasing.
/// </summary>
public sealed class PayrollTier { public decimal From { get; set; } public decimal Percent { get; set; } }
public sealed class PayrollRule
{
    /// <summary>
    /// Defaults are an hourly fixed rate, commission on net revenue with returns deducted, and
    /// revenue counted per employee.
    /// </summary>
    public long EmployeeId { get; set; } public string FixedMode { get; set; } = "Hour"; public string? Revision { get; set; } public decimal Rate { get; set; } public decimal Percent { get; set; } public string CommissionBase { get; set; } = "NetRevenue"; public bool DeductReturns { get; set; } = true;
    /// <summary>
    /// The default single tier (From 0, Percent 0) already passes the progressive-tier checks, so
    /// switching Progressive on does not fail validation by itself.
    /// </summary>
    public bool Progressive { get; set; } public List<PayrollTier> Tiers { get; set; } = [new() { From = 0, Percent = 0 }]; public decimal Target { get; set; } public string RevenueScope { get; set; } = "Employee"; public bool OnlyAboveTarget { get; set; } public decimal TargetBonus { get; set; }
    public decimal Minimum { get; set; } public decimal Maximum { get; set; }
    public bool DailySteps { get; set; } public decimal StepThreshold { get; set; } = 5000; public decimal StepSize { get; set; } = 1000; public decimal StepAmount { get; set; } = 50;
    /// <summary>
    /// Preset for a store employee: a fixed 500 per day, commission on net revenue, daily step
    /// bonuses enabled, and store-wide revenue scope.
    /// </summary>
    public static PayrollRule ShopDaily(long employee) => new() { EmployeeId = employee, FixedMode = "Day", Rate = 500, CommissionBase = "NetRevenue", DailySteps = true, RevenueScope = "Store" };
    public void Validate()
    {
        // The mode, base and scope strings must match one of the listed values exactly, with case
        // counting. A null value matches none of them and fails.
        if (EmployeeId <= 0 || !new[] { "None", "Period", "MonthlyCalendar", "Day", "Hour", "Shift" }.Contains(FixedMode) || !new[] { "None", "NetRevenue", "GrossProfit", "Paid" }.Contains(CommissionBase) || !new[] { "Employee", "Store" }.Contains(RevenueScope))
            throw new InvalidOperationException("Перевірте працівника, тип ставки та базу відсотка.");
        // Because && binds tighter than ||, the Maximum check applies only when Maximum > 0, so 0
        // means no cap. For example, Minimum 1000 with Maximum 0 passes, and Minimum 1000 with
        // Maximum 500 fails. StepSize must be positive only when DailySteps is on.
        if (new[] { Rate, Target, TargetBonus, Minimum, Maximum, StepThreshold, StepSize, StepAmount }.Any(x => x is < 0 or > 1_000_000_000) || Percent is < 0 or > 100 || Maximum > 0 && Maximum < Minimum || DailySteps && StepSize <= 0)
            throw new InvalidOperationException("Суми 0–1 000 000 000; відсоток 0–100; максимум не менше мінімуму; крок бонусу більше нуля.");
        // These checks run only for progressive rules. The null and count checks come first, so
        // Tiers[0] is read only on a non-empty list without null entries. Equal distinct and total
        // counts plus an already-sorted sequence mean strictly ascending bounds: 0, 5000, 10000
        // passes, while 0, 10000, 5000 and 0, 5000, 5000 fail.
        if (Progressive && (Tiers == null || Tiers.Count is 0 or > 20 || Tiers.Any(x => x == null || x.From is < 0 or > 1_000_000_000 || x.Percent is < 0 or > 100) || Tiers[0].From != 0 || Tiers.Select(x => x.From).Distinct().Count() != Tiers.Count || !Tiers.Select(x => x.From).SequenceEqual(Tiers.Select(x => x.From).OrderBy(x => x))))
            throw new InvalidOperationException("Діапазони: від 0, зростаючі унікальні межі; до 20 діапазонів, відсоток 0–100.");
    }
}
public sealed class PayrollInput
{
    public AnalyticsQuery Range { get; set; } = new(); public long EmployeeId { get; set; } public bool ManualTime { get; set; } public decimal Days { get; set; } public decimal Hours { get; set; } public decimal Shifts { get; set; }
    public decimal Bonus { get; set; } public decimal Deduction { get; set; } public decimal Advance { get; set; } public string Reason { get; set; } = "";
    public void Validate()
    {
        // Range is checked before Range.Validate is called, so a missing period gives a message
        // rather than a null dereference.
        if (Range == null) throw new InvalidOperationException("Укажіть період зарплатні.");
        Range.Validate();
        // The period must span whole days from midnight to midnight, cover at most 366 days, and
        // end no later than tomorrow's midnight, so today is the last allowed day. AsOfLocal may
        // run at most one minute ahead of the clock.
        if (EmployeeId <= 0 || Range.CalendarDays > 366 || Range.FromLocal.TimeOfDay != TimeSpan.Zero || Range.ToLocalExclusive.TimeOfDay != TimeSpan.Zero || Range.ToLocalExclusive > DateTime.Today.AddDays(1) || Range.AsOfLocal > DateTime.Now.AddMinutes(1))
            throw new InvalidOperationException("Зарплатня: календарний період до 366 днів, без майбутніх дат.");
        // Hours are limited to three decimal places, since 1.2345 rounds to 1.235 and then fails
        // the equality test. Days may not exceed the calendar days, and hours and shifts may not
        // exceed days × 24; for example, a 31-day period allows up to 744.
        if (new[] { Days, Hours, Shifts, Bonus, Deduction, Advance }.Any(x => x is < 0 or > 1_000_000_000) || Days > Range.CalendarDays || Hours > Range.CalendarDays * 24 || Shifts > Range.CalendarDays * 24 || decimal.Round(Hours, 3) != Hours)
            throw new InvalidOperationException("Перевірте робочий час і суми; години — до 3 знаків, не більше тривалості періоду.");
        // A null Reason counts as empty. A reason is required whenever time is entered manually or
        // any bonus, deduction or advance is above zero.
        if ((Reason ?? "").Length > 1000 || (ManualTime || Bonus > 0 || Deduction > 0 || Advance > 0) && string.IsNullOrWhiteSpace(Reason))
            throw new InvalidOperationException("Укажіть причину ручних уточнень / премії / утримання / авансу до 1000 символів.");
    }
}
public sealed class PayrollDay { public DateTime Day { get; set; } public decimal Sales { get; set; } public decimal Returns { get; set; } public decimal Turnover { get; set; } public decimal StepBonus { get; set; } public string DayDisplay => Day.ToString("dd.MM.yyyy"); }
public sealed class PayrollFacts { public List<PayrollDay> Daily { get; set; } = []; public decimal Sales { get; set; } public decimal Returns { get; set; } public decimal SaleProfit { get; set; } public decimal ReturnProfit { get; set; } public decimal PaidSales { get; set; } public decimal PaidReturns { get; set; } public decimal Hours { get; set; } public int Days { get; set; } public int Shifts { get; set; } public int OpenShifts { get; set; } public int Receipts { get; set; } }
public sealed class PayrollPreview
{
    public PayrollInput Input { get; set; } public PayrollRule Rule { get; set; } public PayrollFacts Facts { get; set; } public string Employee { get; set; }
    public string? Fingerprint { get; set; }
    public decimal Fixed { get; set; } public decimal Base { get; set; } public decimal Commission { get; set; } public decimal PlanBonus { get; set; } public decimal StepBonus { get; set; } public decimal Accrued { get; set; } public decimal Payable { get; set; }
    public string Explanation { get; set; } public DateTime CalculatedAt { get; set; }
}
public sealed class PayrollDocument
{
    /// <summary>
    /// Any status other than "Paid" or "Saved", including null, shows the cancelled label.
    /// </summary>
    public string StatusDisplay => Status == "Paid" ? "Виплачено з каси" : Status == "Saved" ? "Зафіксовано" : "Скасовано";
    public long Id { get; set; } public long EmployeeId { get; set; } public string Employee { get; set; } public string Period { get; set; } public string Status { get; set; }
    public decimal Accrued { get; set; } public decimal Payable { get; set; } public DateTime FromLocal { get; set; } public DateTime ToLocalExclusive { get; set; } public string Author { get; set; } public string At { get; set; }
    public string Snapshot { get; set; } public string? CancelReason { get; set; }
    public decimal? PaidAmount { get; set; } public long? CashMovementId { get; set; } public string? AdjustmentReason { get; set; }
}

public sealed class LoyaltyProgramSettings
{
    public bool Enabled { get; set; }
    public decimal EarnPercent { get; set; } = 3;
    public decimal MaximumSpendPercent { get; set; } = 20;
    /// <summary>
    /// Flag and percents are joined with the invariant culture, so the key does not depend on the
    /// locale's decimal separator. The defaults give "False|3|20".
    /// </summary>
    public string Revision => Enabled + "|" + EarnPercent.ToString(CultureInfo.InvariantCulture) + "|" + MaximumSpendPercent.ToString(CultureInfo.InvariantCulture);
}
public sealed class LoyaltyCartQuote
{
    public LoyaltyProgramSettings Settings { get; set; }
    public decimal Balance { get; set; }
    public decimal MaximumSpend { get; set; }
    public decimal Spend { get; set; }
    public decimal[] LineDiscounts { get; set; }
}

public sealed class LoyaltyHistoryRow
{
    public DateTime CreatedAt { get; set; }
    public string CustomerName { get; set; }
    public string SaleNumber { get; set; }
    public string Operation { get; set; }
    public decimal Amount { get; set; }
    public string Comment { get; set; }
    public string UserName { get; set; }
    /// <summary>
    /// Known operation codes map to their own labels. Any other code, including null, falls through
    /// to the manual write-off label before being passed to LocalizationService.T.
    /// </summary>
    public string OperationDisplay => LocalizationService.T(Operation == "SaleEarn" ? "Нараховано за покупку" : Operation == "SaleSpend" ? "Використано в чеку" : Operation == "ReturnEarn" ? "Скасовано нарахування" : Operation == "ReturnSpend" ? "Повернено використані бонуси" : Operation == "ManualAccrual" ? "Ручне нарахування" : "Ручне списання");
}
public sealed class PromotionStatisticsRow { public long PromotionId { get; set; } public string Name { get; set; } public int ReceiptCount { get; set; } public decimal DiscountAmount { get; set; } public decimal NetRevenue { get; set; } }

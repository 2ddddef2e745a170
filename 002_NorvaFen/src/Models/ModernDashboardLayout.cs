/*
 * Builds the order of dashboard blocks from a saved comma-separated list of ids checked against a
 * fixed catalog. Ordered keeps the listed ids that exist, in their saved order, skips unknown and
 * repeated ids, and then appends the remaining catalog blocks in catalog order. Normalize turns
 * that result back into a clean id string. Metrics and Sections are the two catalogs; each entry
 * pairs an id and label with the name of an AppSettingsPage visibility property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.ViewModels;

namespace NorvaFen.Models;

public static class ModernDashboardLayout
{
    /// <summary>
    /// With Metrics as allowed, raw "Card, Bogus,Revenue,Card" gives Card, Revenue, then
    /// CashBalance, Receipts and the other metrics. Null raw splits into one empty id that matches
    /// nothing, so the catalog order is returned unchanged.
    /// </summary>
    public static IReadOnlyList<DashboardBlockDefinition> Ordered(string? raw, IReadOnlyList<DashboardBlockDefinition> allowed)
    {
        var result = new List<DashboardBlockDefinition>();
        foreach (string id in (raw ?? "").Split(','))
        {
            var item = allowed.FirstOrDefault(x => x.Id == id.Trim());
            if (item != null && !result.Contains(item)) result.Add(item);
        }
        // Every allowed block appears exactly once, so a catalog entry missing from the saved
        // string is still shown, at the end.
        result.AddRange(allowed.Where(x => !result.Contains(x)));
        return result;
    }
    public static string Normalize(string? raw, IReadOnlyList<DashboardBlockDefinition> allowed)
        => string.Join(",", Ordered(raw, allowed).Select(x => x.Id));
    /// <summary>
    /// The nameof arguments keep each block tied to its settings property name, so renaming the
    /// property updates the string too.
    /// </summary>
    public static IReadOnlyList<DashboardBlockDefinition> Metrics { get; } = Array.AsReadOnly<DashboardBlockDefinition>(
    [
        new("CashBalance", "Сума в касі", nameof(AppSettingsPage.ShowCashBalance)),
        new("Revenue", "Виручка сьогодні", nameof(AppSettingsPage.ShowTodayRevenue)),
        new("Receipts", "Кількість чеків", nameof(AppSettingsPage.ShowTodayReceiptCount)),
        new("Cash", "Готівкові продажі сьогодні", nameof(AppSettingsPage.ShowTodayCashSales)),
        new("Card", "Продажі карткою сьогодні", nameof(AppSettingsPage.ShowTodayCardSales)),
        new("Returns", "Повернення сьогодні", nameof(AppSettingsPage.ShowTodayReturns)),
        new("StockValue", "Вартість залишку на складі", nameof(AppSettingsPage.ShowStockValue)),
        new("LowStock", "Скоро закінчиться", nameof(AppSettingsPage.ShowLowStock)),
        new("NegativeStock", "Продажі понад залишок", nameof(AppSettingsPage.ShowNegativeStock)),
        new("SupplierDebt", "Борги постачальникам", nameof(AppSettingsPage.ShowSupplierDebt)),
        new("FiscalProblems", "Фіскальні проблеми", nameof(AppSettingsPage.ShowFiscalProblems)),
        new("AverageReceipt", "Середній чек сьогодні", nameof(AppSettingsPage.ShowAverageReceipt)),
        new("OtherPayments", "Інші оплати сьогодні", nameof(AppSettingsPage.ShowOtherPayments)),
        new("PendingDocuments", "Документи у фіскальній черзі", nameof(AppSettingsPage.ShowPendingDocuments))
    ]);
    public static IReadOnlyList<DashboardBlockDefinition> Sections { get; } = Array.AsReadOnly<DashboardBlockDefinition>(
    [
        new("Chart", "Графік продажів", nameof(AppSettingsPage.ShowSalesChart)),
        new("Attention", "Потребує уваги", nameof(AppSettingsPage.ShowAdditionalInfo)),
        new("LowStockTable", "Список товарів, що закінчуються", nameof(AppSettingsPage.ShowLowStockTable)),
        new("SupplierDebtTable", "Список боргів постачальникам", nameof(AppSettingsPage.ShowSupplierDebtTable))
    ]);
}

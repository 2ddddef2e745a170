/*
 * Builds primary-document drafts through PrimaryAccountingDocumentFactory and asserts how they are
 * normalized. The goods receipt is then projected into inventory movements, and the test checks
 * the edit policy and a rejected receipt. Because the receipt draft feeds
 * InventoryMovementProjectionService, its line cost total also fixes the projected signed cost.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV395SelfTest
{
    public static void Run()
    {
        Check(AccountingBuildIdentity.IsCheckpointAtLeast("0.395"), "Interactive primary-document checkpoint identity is missing.");
        // Quantity 2.5 at 1001 minor per unit is 2502.5, and the expected total of 2503 means the
        // half is rounded up; the lowercase uah must also come back as UAH.
        AccountingDocumentDraft receipt = PrimaryAccountingDocumentFactory.CreateGoodsReceipt(1L, new DateTime(2026, 8, 31), "uah", 7L, "WH-1", new List<PrimaryGoodsReceiptLineInput> { new PrimaryGoodsReceiptLineInput { ProductStableUid = "P-1", ProductName = "Товар", UnitCode = "шт", QuantityDecimal = "2.5", UnitCostMinor = 1001L } }, "Накладна 15");
        Check(receipt.DocumentType == "GoodsReceipt" && receipt.TotalMinor == 2503L && receipt.Lines.Count == 1 && receipt.Lines[0].CostTotalMinor == 2503L && receipt.CurrencyCode == "UAH", "Goods-receipt draft normalization failed.");
        InventoryProjectionPlan inventory = new InventoryMovementProjectionService().Project(receipt);
        Check(inventory.IsStockBearing && inventory.Movements.Count == 1 && inventory.SignedCostMinor == 2503L, "Goods-receipt inventory projection failed.");
        // The boolean picks the document type: true gives CustomerPayment and false gives
        // SupplierPayment. Payment type Bank is expected to carry the BankAccount dimension.
        AccountingDocumentDraft customerPayment = PrimaryAccountingDocumentFactory.CreatePayment(1L, new DateTime(2026, 8, 31), true, 9L, 125000L, "Bank", "BANK-1", "UAH", "Оплата");
        Check(customerPayment.DocumentType == "CustomerPayment" && customerPayment.Payments.Count == 1 && customerPayment.Payments[0].DimensionTypeCode == "BankAccount", "Customer-payment draft normalization failed.");
        // A null memo must be accepted for a supplier cash payment.
        AccountingDocumentDraft supplierPayment = PrimaryAccountingDocumentFactory.CreatePayment(1L, new DateTime(2026, 8, 31), false, 7L, 5000L, "Cash", "CASH-1", "UAH", null);
        Check(supplierPayment.DocumentType == "SupplierPayment" && supplierPayment.Payments[0].PaymentType == "Cash", "Supplier-payment draft normalization failed.");
        // Manual drafts are editable; drafts of the same type whose source is NorvaFen are not.
        Check(AccountingDocumentWorkbenchPolicy.CanEdit("Draft", "Manual", "GoodsReceipt") && !AccountingDocumentWorkbenchPolicy.CanEdit("Draft", "NorvaFen", "GoodsReceipt"), "Primary-document edit policy failed.");
        // Only InvalidOperationException counts as a rejection; any other exception escapes the
        // catch and ends Run.
        bool rejectedMissingWarehouse = false;
        try
        {
            _ = PrimaryAccountingDocumentFactory.CreateGoodsReceipt(1L, DateTime.Today, "UAH", 7L, null, new List<PrimaryGoodsReceiptLineInput>(), null);
        }
        catch (InvalidOperationException)
        {
            rejectedMissingWarehouse = true;
        }
        Check(rejectedMissingWarehouse, "Receipt without a warehouse was accepted.");
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}

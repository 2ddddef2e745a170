/*
 * Exercises inventory transfers and write-offs end to end: valuation, draft creation, projection
 * into stock movements and journal posting. Drafts from InventoryOperationDocumentFactory go to
 * InventoryMovementProjectionService and, once converted by Snapshot, to the posting rule
 * handlers. The handlers build entries against the fixed context and the stub account lookup. The
 * transfer line's cost is the proportional value computed first, so the posting amounts are
 * checked against that same number.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV396SelfTest
{
    public static void Run()
    {
        Check(AccountingBuildIdentity.IsCheckpointAtLeast("0.396"), "Inventory-operation checkpoint identity is missing.");
        // The expected result is 2500: 10001 × 2500000 / 10000000 is 2500.25, so the fraction is
        // dropped rather than rounded up.
        long proportional = InventoryOperationValuationPolicy.ProportionalBookCost(10000000L, 10001L, 2500000L);
        Check(proportional == 2500L, "Proportional inventory valuation failed.");
        AccountingDocumentDraft transfer = InventoryOperationDocumentFactory.CreateTransfer(1L, new DateTime(2026, 8, 31), "uah", "WH-1", "WH-2", new InventoryOperationLineInput[] { new InventoryOperationLineInput { ProductStableUid = "P-1", ProductName = "Товар", UnitCode = "шт", QuantityDecimal = "2.5", CostTotalMinor = proportional } }, "Внутрішнє переміщення");
        InventoryProjectionPlan transferPlan = new InventoryMovementProjectionService().Project(transfer);
        // A transfer must yield an Out movement from WH-1 and an In movement to WH-2 whose
        // quantities and costs cancel, leaving net signed totals of zero.
        Check(transferPlan.Movements.Count == 2 && transferPlan.SignedQuantityMicrounits == 0L && transferPlan.SignedCostMinor == 0L && transferPlan.Movements[0].Direction == "Out" && transferPlan.Movements[1].Direction == "In" && transferPlan.Movements[0].WarehouseStableUid == "WH-1" && transferPlan.Movements[1].WarehouseStableUid == "WH-2", "InventoryTransfer dual inventory projection failed.");
        JournalEntryDraft transferEntry = new InventoryTransferV1PostingRuleHandler().Build(Context(), Snapshot(transfer));
        // The credit is expected on the first line and the debit on the second, both equal to the
        // proportional cost.
        Check(transferEntry.Lines.Count == 2 && transferEntry.Lines[0].CreditMinor == proportional && transferEntry.Lines[1].DebitMinor == proportional, "InventoryTransfer posting failed.");

        AccountingDocumentDraft writeOff = InventoryOperationDocumentFactory.CreateWriteOff(1L, new DateTime(2026, 8, 31), "UAH", "WH-2", new InventoryOperationLineInput[] { new InventoryOperationLineInput { ProductStableUid = "P-1", ProductName = "Товар", UnitCode = "шт", QuantityDecimal = "1", CostTotalMinor = 1000L } }, "Акт пошкодження №1");
        InventoryProjectionPlan writeOffPlan = new InventoryMovementProjectionService().Project(writeOff);
        // A write-off has one movement, so its signed cost is the negative of the line cost,
        // -1000. Its entry puts the debit first, the opposite order to the transfer.
        Check(writeOffPlan.Movements.Count == 1 && writeOffPlan.SignedCostMinor == -1000L, "InventoryWriteOff projection failed.");
        JournalEntryDraft writeOffEntry = new InventoryWriteOffV1PostingRuleHandler().Build(Context(), Snapshot(writeOff));
        Check(writeOffEntry.Lines.Count == 2 && writeOffEntry.Lines[0].DebitMinor == 1000L && writeOffEntry.Lines[1].CreditMinor == 1000L, "InventoryWriteOff posting failed.");
        bool rejectedSameWarehouse = false;
        // Using WH-1 as both source and destination must throw InvalidOperationException; the line
        // itself is otherwise complete.
        try { _ = InventoryOperationDocumentFactory.CreateTransfer(1L, DateTime.Today, "UAH", "WH-1", "WH-1", new InventoryOperationLineInput[] { new InventoryOperationLineInput { ProductStableUid = "P", ProductName = "P", QuantityDecimal = "1", CostTotalMinor = 1L } }, null); }
        catch (InvalidOperationException) { rejectedSameWarehouse = true; }
        Check(rejectedSameWarehouse, "Same-warehouse InventoryTransfer was accepted.");
    }

    private static PostingBuildContext Context() => new PostingBuildContext { AccountingDocumentId = 1L, OrganizationId = 1L, AccountingDateLocal = new DateTime(2026, 8, 31), PostingRuleRevisionId = 1L, Accounts = new Lookup() };
    /// <summary>
    /// Copies the draft header into a snapshot with Id 1 and Status Draft, then adds every line and
    /// component, so the handlers see the same data the draft holds.
    /// </summary>
    private static AccountingDocumentSnapshot Snapshot(AccountingDocumentDraft draft)
    {
        var snapshot = new AccountingDocumentSnapshot { Id = 1L, OrganizationId = draft.OrganizationId, DocumentType = draft.DocumentType, DocumentDateLocal = draft.DocumentDateLocal, AccountingDateLocal = draft.AccountingDateLocal, Status = "Draft", CurrencyCode = draft.CurrencyCode, TotalMinor = draft.TotalMinor, SourceKind = draft.SourceKind, WarehouseDimensionStableUid = draft.WarehouseDimensionStableUid, Memo = draft.Memo };
        foreach (AccountingDocumentLineDraft line in draft.Lines) snapshot.Lines.Add(line);
        foreach (AccountingDocumentComponentDraft component in draft.Components) snapshot.Components.Add(component);
        return snapshot;
    }
    /// <summary>
    /// Resolves RetailInventory to account 1 and every other role to account 2, with a fixed
    /// binding and start date, so entries can be built without stored bindings.
    /// </summary>
    private sealed class Lookup : IAccountRoleLookup { public AccountRoleResolution Resolve(string role) => new AccountRoleResolution { BindingId = 1L, OrganizationId = 1L, RoleCode = role, AccountId = role == "RetailInventory" ? 1L : 2L, EffectiveFrom = new DateTime(2026, 1, 1) }; }
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}

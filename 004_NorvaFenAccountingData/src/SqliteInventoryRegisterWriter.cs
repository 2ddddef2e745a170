/*
 * Writes the inventory part of posting one accounting document inside a transaction the caller
 * opened and owns. InsertProjected recomputes the plan's SHA-256 fingerprint and checks that the
 * stored document still matches the plan and is in Draft. For transfers and write-offs it also
 * checks that the outgoing cost still equals what current stock gives. Only then does it insert
 * one inventory_movements row per movement, each verified against its own fingerprint and its
 * source document line, and lastly one inventory_application_evidence row that sums up the plan. A
 * failed check throws before the evidence row is written, and rollback is left to the caller's
 * transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
  // Canonical inventory movements are written only by the accounting posting executor.
  // This writer does not activate accounting documents, ledger rows, or executable JOURNAL routes.
  public sealed class SqliteInventoryRegisterWriter
  {
    /// <summary>
    /// The returned summary is copied from the plan, not recounted from the inserted rows, so its
    /// counts and totals are exactly what the plan declared.
    /// </summary>
    public InventoryRegisterWriteResult InsertProjected(
      SqliteConnection connection,
      SqliteTransaction tx,
      long accountingDocumentId,
      InventoryProjectionPlan plan,
      DateTime utcNow)
    {
      if (connection == null) throw new ArgumentNullException("connection");
      if (tx == null) throw new ArgumentNullException("tx");
      // Every command below sets Transaction = tx. Requiring tx to belong to this connection keeps
      // all reads and writes in the caller's one unit of work.
      if (!ReferenceEquals(tx.Connection, connection))
        throw new InvalidOperationException("Inventory writer must use caller-owned current transaction.");
      // A SHA-256 hex string has 64 characters; any other length is rejected before the
      // fingerprint is recomputed.
      if (accountingDocumentId <= 0 || plan == null || string.IsNullOrWhiteSpace(plan.ProjectionSha256) ||
          plan.ProjectionSha256.Length != 64)
        throw new InvalidOperationException("Inventory projection identity is incomplete.");

      // Stock-bearing plans are fingerprinted over their content. Non-stock plans are
      // fingerprinted only over organization, document type, accounting date and warehouse.
      string expected = plan.IsStockBearing
        ? InventoryProjectionFingerprint.ComputePlan(plan)
        : InventoryProjectionFingerprint.ComputeEmpty(
            plan.OrganizationId,
            plan.DocumentType,
            plan.AccountingDateLocal,
            plan.WarehouseStableUid);
      // The comparison ignores hex letter case; the hash is stored lowercased further down.
      if (!string.Equals(expected, plan.ProjectionSha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("Inventory projection SHA-256 mismatch.");

      // Both checks run before any insert, so a stale document or a stale cost throws before any
      // movement is written.
      DemandDocumentMatches(connection, tx, accountingDocumentId, plan);
      DemandControlledIssueFitsCurrentStock(connection, tx, plan);

      // A non-stock plan that still lists movements is rejected rather than silently ignored,
      // which keeps the evidence row's movement_count at 0 for non-stock plans.
      if (plan.IsStockBearing)
        foreach (InventoryMovementDraft movement in plan.Movements)
          InsertMovement(connection, tx, accountingDocumentId, movement, plan, utcNow);
      else if (plan.Movements.Count != 0)
        throw new InvalidOperationException("Non-stock inventory projection contains movements.");

      // The evidence row is written for stock-bearing and non-stock plans alike and records the
      // plan's signed totals and its lowercased hash.
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.Transaction = tx;
        cmd.CommandText =
          "INSERT INTO inventory_application_evidence(\n" +
          "accounting_document_id,is_stock_bearing,inventory_projection_sha256,\n" +
          "movement_count,signed_quantity_microunits,signed_cost_minor,created_at_utc)\n" +
          "VALUES(@document,@stock,@sha,@count,@quantity,@cost,@now);";
        cmd.Parameters.AddWithValue("@document", accountingDocumentId);
        cmd.Parameters.AddWithValue("@stock", plan.IsStockBearing ? 1 : 0);
        cmd.Parameters.AddWithValue("@sha", plan.ProjectionSha256.ToLowerInvariant());
        cmd.Parameters.AddWithValue("@count", plan.Movements.Count);
        cmd.Parameters.AddWithValue("@quantity", plan.SignedQuantityMicrounits);
        cmd.Parameters.AddWithValue("@cost", plan.SignedCostMinor);
        // Timestamps are stored as round-trip ISO 8601 text in UTC.
        cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
        cmd.ExecuteNonQuery();
      }

      return new InventoryRegisterWriteResult
      {
        AccountingDocumentId = accountingDocumentId,
        MovementCount = plan.Movements.Count,
        SignedQuantityMicrounits = plan.SignedQuantityMicrounits,
        SignedCostMinor = plan.SignedCostMinor,
        ProjectionSha256 = plan.ProjectionSha256
      };
    }

    // Controlled physical outflows cannot allocate stock that is no longer present at the moment
    // of posting. This keeps the inventory register from going silently negative when preview and
    // posting are separated by other posted operations. Procurement/exception flows must use their
    // own explicit document types rather than weakening this invariant.
    private static void DemandControlledIssueFitsCurrentStock(
      SqliteConnection connection,
      SqliteTransaction tx,
      InventoryProjectionPlan plan)
    {
      // Only InventoryTransfer and InventoryWriteOff are checked; every other document type
      // returns with no stock check.
      if (plan.DocumentType != "InventoryTransfer" && plan.DocumentType != "InventoryWriteOff")
        return;

      // Out movements are merged per product and warehouse first. Two lines issuing 2 and 3 of one
      // product from one warehouse are tested as one demand of 5 against the balance.
      Dictionary<string, StockDemand> demands = new Dictionary<string, StockDemand>(StringComparer.Ordinal);
      foreach (InventoryMovementDraft movement in plan.Movements)
      {
        if (movement.Direction != "Out")
          continue;
        // The unit separator character between the uids keeps pairs such as ab/c and a/bc from
        // producing the same key.
        string key = movement.ProductStableUid + "\u001F" + movement.WarehouseStableUid;
        StockDemand demand;
        if (!demands.TryGetValue(key, out demand))
        {
          demand = new StockDemand
          {
            ProductStableUid = movement.ProductStableUid,
            WarehouseStableUid = movement.WarehouseStableUid
          };
          demands.Add(key, demand);
        }
        // checked sums throw OverflowException rather than wrap when a plan's issues add up beyond
        // the range of long.
        demand.QuantityMicrounits = checked(demand.QuantityMicrounits + movement.QuantityMicrounits);
        demand.CostMinor = checked(demand.CostMinor + movement.CostTotalMinor);
      }

      // The balance is read through tx and matched by stable uid, summing every movement of the
      // pair in the organization dated up to the end of the accounting day.
      foreach (StockDemand demand in demands.Values)
      {
        long availableQuantity;
        long availableCost;
        using (SqliteCommand cmd = connection.CreateCommand())
        {
          cmd.Transaction = tx;
          cmd.CommandText =
            "SELECT\n" +
            "COALESCE(SUM(CASE WHEN m.direction='In' THEN m.quantity_microunits ELSE -m.quantity_microunits END),0),\n" +
            "COALESCE(SUM(CASE WHEN m.direction='In' THEN m.cost_total_minor ELSE -m.cost_total_minor END),0)\n" +
            "FROM inventory_movements m\n" +
            "JOIN analytic_dimension_values p ON p.id=m.product_dimension_value_id\n" +
            "JOIN analytic_dimension_values w ON w.id=m.warehouse_dimension_value_id\n" +
            "WHERE m.organization_id=@organization\n" +
            "  AND p.stable_uid=@product\n" +
            "  AND w.stable_uid=@warehouse\n" +
            "  AND m.movement_date_local<=@asOf;";
          cmd.Parameters.AddWithValue("@organization", plan.OrganizationId);
          cmd.Parameters.AddWithValue("@product", demand.ProductStableUid);
          cmd.Parameters.AddWithValue("@warehouse", demand.WarehouseStableUid);
          // The cut-off is 23:59:59.999 of the accounting date, so movements later that same day
          // count as available stock.
          cmd.Parameters.AddWithValue("@asOf", NormalizeLocal(
            plan.AccountingDateLocal.Date.AddDays(1).AddMilliseconds(-1)));
          using (SqliteDataReader r = cmd.ExecuteReader())
          {
            // The aggregate always yields one row, and COALESCE makes both sums 0 when the pair
            // has no movements.
            r.Read();
            availableQuantity = r.GetInt64(0);
            availableCost = r.GetInt64(1);
          }
        }
        // The plan's issue cost must equal what ProportionalBookCost gives for the demanded
        // quantity from the current quantity and value. Any difference, up or down, stops the
        // posting with the stale-cost message.
        long expected = InventoryOperationValuationPolicy.ProportionalBookCost(
          availableQuantity,
          availableCost,
          demand.QuantityMicrounits);
        if (expected != demand.CostMinor)
          throw new InvalidOperationException(
            "Inventory operation book cost is stale. Refresh the document from current stock balances before posting.");
      }
    }

    /// <summary>
    /// Rejects the plan unless the stored document has the same organization, type, accounting date
    /// text and warehouse and is still Draft. A missing warehouse on either side counts as an empty
    /// string, so null and empty match.
    /// </summary>
    private static void DemandDocumentMatches(
      SqliteConnection connection,
      SqliteTransaction tx,
      long documentId,
      InventoryProjectionPlan plan)
    {
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.Transaction = tx;
        cmd.CommandText =
          "SELECT\n" +
          "organization_id,document_type,accounting_date_local,status,\n" +
          "warehouse_dimension_stable_uid\n" +
          "FROM accounting_documents\n" +
          "WHERE id=@id\n" +
          "LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", documentId);
        using (SqliteDataReader r = cmd.ExecuteReader())
        {
          if (!r.Read()) throw new InvalidOperationException("Inventory AccountingDocument not found.");
          long organizationId = r.GetInt64(0);
          string type = r.GetString(1);
          string date = r.GetString(2);
          string status = r.GetString(3);
          string warehouse = r.IsDBNull(4) ? null : r.GetString(4);
          // The date is compared as text after the plan's date is formatted with NormalizeLocal,
          // so the two must agree to the millisecond.
          if (organizationId != plan.OrganizationId ||
              !string.Equals(type, plan.DocumentType, StringComparison.Ordinal) ||
              !string.Equals(date, NormalizeLocal(plan.AccountingDateLocal), StringComparison.Ordinal) ||
              status != "Draft" ||
              !string.Equals(warehouse ?? string.Empty, plan.WarehouseStableUid ?? string.Empty, StringComparison.Ordinal))
            throw new InvalidOperationException("Durable AccountingDocument no longer matches inventory projection.");
        }
      }
    }

    /// <summary>
    /// Validates one movement draft, re-derives its fingerprint, cross-checks it against the stored
    /// document line and inserts it with the line id and the resolved analytic ids.
    /// </summary>
    private static void InsertMovement(
      SqliteConnection connection,
      SqliteTransaction tx,
      long documentId,
      InventoryMovementDraft movement,
      InventoryProjectionPlan plan,
      DateTime utcNow)
    {
      // The quantity must be positive and the cost non-negative; a zero-cost movement is allowed.
      if (movement == null || movement.DocumentLineNo <= 0 ||
          string.IsNullOrWhiteSpace(movement.ProductStableUid) ||
          string.IsNullOrWhiteSpace(movement.WarehouseStableUid) ||
          movement.QuantityMicrounits <= 0 || movement.CostTotalMinor < 0 ||
          string.IsNullOrWhiteSpace(movement.MovementFingerprintSha256))
        throw new InvalidOperationException("Inventory movement draft is incomplete.");

      // A draft whose fields no longer produce its stored fingerprint is rejected.
      string expectedFingerprint = InventoryProjectionFingerprint.ComputeMovement(movement);
      if (!string.Equals(expectedFingerprint, movement.MovementFingerprintSha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("Inventory movement fingerprint mismatch.");

      long lineId;
      string lineProductUid;
      string lineQuantity;
      long lineCost;
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.Transaction = tx;
        // Loads the stored line that the draft claims to come from, by document id and line
        // number.
        cmd.CommandText =
          "SELECT id,external_product_key,quantity_decimal,cost_total_minor\n" +
          "FROM accounting_document_lines\n" +
          "WHERE accounting_document_id=@document\n" +
          "  AND line_no=@line\n" +
          "LIMIT 1;";
        cmd.Parameters.AddWithValue("@document", documentId);
        cmd.Parameters.AddWithValue("@line", movement.DocumentLineNo);
        using (SqliteDataReader r = cmd.ExecuteReader())
        {
          if (!r.Read()) throw new InvalidOperationException("Inventory source AccountingDocumentLine not found.");
          lineId = r.GetInt64(0);
          lineProductUid = r.IsDBNull(1) ? null : r.GetString(1);
          lineQuantity = r.IsDBNull(2) ? null : r.GetString(2);
          // A NULL cost is an error rather than zero, so a line without a recorded cost cannot
          // produce a zero-cost movement.
          if (r.IsDBNull(3))
            throw new InvalidOperationException("Inventory source line has no durable cost.");
          lineCost = r.GetInt64(3);
        }
      }

      // The line's external_product_key must equal the draft's product uid, its decimal quantity
      // text parsed by ParsePositiveMicrounits must equal the draft quantity, and the costs must
      // be equal.
      if (!string.Equals(lineProductUid, movement.ProductStableUid, StringComparison.Ordinal) ||
          InventoryQuantityPolicy.ParsePositiveMicrounits(lineQuantity) != movement.QuantityMicrounits ||
          lineCost != movement.CostTotalMinor)
        throw new InvalidOperationException("Durable AccountingDocumentLine no longer matches inventory movement.");

      // Ids are resolved inside tx, and both the dimension type and the value must be active.
      long productId = ResolveDimensionValue(connection, tx, "Product", movement.ProductStableUid);
      long warehouseId = ResolveDimensionValue(connection, tx, "Warehouse", movement.WarehouseStableUid);

      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.Transaction = tx;
        // reverses_inventory_movement_id is always written as NULL, so this writer never links a
        // movement to another one.
        cmd.CommandText =
          "INSERT INTO inventory_movements(\n" +
          "organization_id,accounting_document_id,accounting_document_line_id,\n" +
          "product_dimension_value_id,warehouse_dimension_value_id,movement_date_local,\n" +
          "movement_kind,direction,quantity_microunits,cost_total_minor,\n" +
          "reverses_inventory_movement_id,movement_fingerprint_sha256,created_at_utc)\n" +
          "VALUES(\n" +
          "@organization,@document,@line,@product,@warehouse,@date,\n" +
          "@kind,@direction,@quantity,@cost,NULL,@sha,@now);";
        cmd.Parameters.AddWithValue("@organization", plan.OrganizationId);
        cmd.Parameters.AddWithValue("@document", documentId);
        cmd.Parameters.AddWithValue("@line", lineId);
        cmd.Parameters.AddWithValue("@product", productId);
        cmd.Parameters.AddWithValue("@warehouse", warehouseId);
        // Every movement takes the plan's accounting date, not a date per line, in the text format
        // the read repository parses.
        cmd.Parameters.AddWithValue("@date", NormalizeLocal(plan.AccountingDateLocal));
        cmd.Parameters.AddWithValue("@kind", movement.MovementKind);
        cmd.Parameters.AddWithValue("@direction", movement.Direction);
        cmd.Parameters.AddWithValue("@quantity", movement.QuantityMicrounits);
        cmd.Parameters.AddWithValue("@cost", movement.CostTotalMinor);
        cmd.Parameters.AddWithValue("@sha", movement.MovementFingerprintSha256.ToLowerInvariant());
        cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Returns the one active value id of an active dimension type. No rows or two rows throw, and
    /// LIMIT 2 is enough to detect ambiguity.
    /// </summary>
    private static long ResolveDimensionValue(
      SqliteConnection connection,
      SqliteTransaction tx,
      string typeCode,
      string stableUid)
    {
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.Transaction = tx;
        cmd.CommandText =
          "SELECT v.id\n" +
          "FROM analytic_dimension_values v\n" +
          "JOIN analytic_dimension_types t ON t.id=v.dimension_type_id\n" +
          "WHERE t.code=@type\n" +
          "  AND t.is_active=1\n" +
          "  AND v.stable_uid=@uid\n" +
          "  AND v.is_active=1\n" +
          "LIMIT 2;";
        cmd.Parameters.AddWithValue("@type", typeCode);
        cmd.Parameters.AddWithValue("@uid", stableUid);
        long? id = null;
        int count = 0;
        using (SqliteDataReader r = cmd.ExecuteReader())
          while (r.Read())
          {
            count++;
            if (count == 1) id = r.GetInt64(0);
          }
        if (count != 1 || !id.HasValue)
          throw new InvalidOperationException("Inventory analytic value is missing or ambiguous: " + typeCode + " / " + stableUid + ".");
        return id.Value;
      }
    }

    /// <summary>
    /// Uses the same fixed format as the read repository, so stored dates compare in time order and
    /// parse back exactly.
    /// </summary>
    private static string NormalizeLocal(DateTime value)
    {
      return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString(
        "yyyy-MM-ddTHH:mm:ss.fff",
        System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accumulates the outgoing quantity and cost of one product/warehouse pair within a plan.
    /// </summary>
    private sealed class StockDemand
    {
      public string ProductStableUid { get; set; }
      public string WarehouseStableUid { get; set; }
      public long QuantityMicrounits { get; set; }
      public long CostMinor { get; set; }
    }
  }
}

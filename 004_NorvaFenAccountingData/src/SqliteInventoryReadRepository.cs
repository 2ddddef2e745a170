/*
 * Reads inventory balances and stock cards from the inventory_movements table, whose SQL sums
 * count direction 'In' as an addition and every other direction as a subtraction. ListBalances
 * groups movements dated up to an as-of day by product and warehouse analytic value, with optional
 * filters for warehouse, text search and zero rows. BuildStockCard first resolves the product and
 * warehouse stable uids to analytic value ids. LoadOpening then sums everything dated before the
 * start, and the range query adds each movement to that opening to give running and closing
 * totals. Dates go to SQLite as fixed-format text, so range filters there are text comparisons.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
  // Inventory reporting is a derived read model over durable inventory_movements.
  // No reservations, procurement, accounting-only state, or executable JOURNAL access here.
  public sealed class SqliteInventoryReadRepository
  {
    /// <summary>
    /// Connection source; each public method opens its own connection and disposes it before
    /// returning.
    /// </summary>
    private readonly IAccountingConnectionFactory _connections;

    public SqliteInventoryReadRepository(IAccountingConnectionFactory connections)
    {
      _connections = connections ?? throw new ArgumentNullException("connections");
    }

    /// <summary>
    /// Returns one row per product/warehouse pair with the net quantity and net value of movements
    /// dated up to the end of the as-of day. Rows are sorted by names, with ids as tie-breakers so
    /// the order stays stable when names repeat.
    /// </summary>
    public List<InventoryBalanceRow> ListBalances(InventoryBalanceFilter filter)
    {
      if (filter == null) throw new ArgumentNullException("filter");
      // default(DateTime) stands for an unset date, so an as-of date is mandatory; a zero or
      // negative organization id is rejected the same way.
      if (filter.OrganizationId <= 0 || filter.AsOfLocal == default(DateTime))
        throw new InvalidOperationException("Inventory balance Organization/as-of date is required.");
      // Clamps the row limit to 1..5000: a limit of 0 or below yields 1 row, and 9000 yields 5000.
      int limit = filter.Limit < 1 ? 1 : (filter.Limit > 5000 ? 5000 : filter.Limit);
      List<InventoryBalanceRow> rows = new List<InventoryBalanceRow>();

      using (SqliteConnection c = _connections.Open())
      using (SqliteCommand cmd = c.CreateCommand())
      {
        // The IS NULL guards let one statement serve both filtered and unfiltered calls. HAVING
        // drops pairs whose net quantity and net value are both zero unless @includeZero is 1.
        cmd.CommandText =
          "SELECT\n" +
          "p.id,p.stable_uid,p.display_name,\n" +
          "w.id,w.stable_uid,w.display_name,\n" +
          "SUM(CASE WHEN m.direction='In' THEN m.quantity_microunits ELSE -m.quantity_microunits END) quantity_net,\n" +
          "SUM(CASE WHEN m.direction='In' THEN m.cost_total_minor ELSE -m.cost_total_minor END) value_net\n" +
          "FROM inventory_movements m\n" +
          "JOIN analytic_dimension_values p ON p.id=m.product_dimension_value_id\n" +
          "JOIN analytic_dimension_values w ON w.id=m.warehouse_dimension_value_id\n" +
          "WHERE m.organization_id=@organization\n" +
          "  AND m.movement_date_local<=@asOf\n" +
          "  AND (@warehouse IS NULL OR w.stable_uid=@warehouse)\n" +
          "  AND (\n" +
          "    @search IS NULL\n" +
          "    OR lower(p.display_name) LIKE @searchLike\n" +
          "    OR lower(p.stable_uid) LIKE @searchLike\n" +
          "  )\n" +
          "GROUP BY\n" +
          "p.id,p.stable_uid,p.display_name,\n" +
          "w.id,w.stable_uid,w.display_name\n" +
          "HAVING @includeZero=1 OR quantity_net<>0 OR value_net<>0\n" +
          "ORDER BY p.display_name,w.display_name,p.id,w.id\n" +
          "LIMIT @limit;";
        cmd.Parameters.AddWithValue("@organization", filter.OrganizationId);
        // NormalizeEnd widens a midnight as-of date to 23:59:59.999 of that day, so the <=
        // comparison also includes movements later that day.
        cmd.Parameters.AddWithValue("@asOf", NormalizeEnd(filter.AsOfLocal));
        // A blank warehouse uid becomes DBNull, which switches the warehouse filter off.
        cmd.Parameters.AddWithValue("@warehouse", Db(filter.WarehouseStableUid));
        // The search text is trimmed and lowercased to match the lower() applied in SQL, and the
        // LIKE pattern wraps it in % so it can match anywhere in the product name or uid.
        string search = string.IsNullOrWhiteSpace(filter.ProductSearch)
          ? null
          : filter.ProductSearch.Trim().ToLowerInvariant();
        cmd.Parameters.AddWithValue("@search", search != null ? (object)search : DBNull.Value);
        cmd.Parameters.AddWithValue(
          "@searchLike",
          search != null ? (object)("%" + search + "%") : DBNull.Value);
        cmd.Parameters.AddWithValue("@includeZero", filter.IncludeZero ? 1 : 0);
        cmd.Parameters.AddWithValue("@limit", limit);
        // Column ordinals follow the SELECT list: 0-2 are the product, 3-5 the warehouse, 6 the
        // net quantity and 7 the net value.
        using (SqliteDataReader r = cmd.ExecuteReader())
          while (r.Read())
            rows.Add(new InventoryBalanceRow
            {
              ProductDimensionValueId = r.GetInt64(0),
              ProductStableUid = r.GetString(1),
              ProductName = r.GetString(2),
              WarehouseDimensionValueId = r.GetInt64(3),
              WarehouseStableUid = r.GetString(4),
              WarehouseName = r.GetString(5),
              QuantityMicrounits = r.GetInt64(6),
              InventoryValueMinor = r.GetInt64(7)
            });
      }

      return rows;
    }

    /// <summary>
    /// Builds a movement ledger for one product in one warehouse over an inclusive date range,
    /// starting from the balance just before fromLocal.
    /// </summary>
    public InventoryStockCard BuildStockCard(
      long organizationId,
      string productStableUid,
      string warehouseStableUid,
      DateTime fromLocal,
      DateTime toLocal)
    {
      // The uids are trimmed before lookup, so surrounding whitespace does not change which
      // analytic value is found.
      if (organizationId <= 0 || string.IsNullOrWhiteSpace(productStableUid) ||
          string.IsNullOrWhiteSpace(warehouseStableUid))
        throw new InvalidOperationException("Inventory stock card identity is incomplete.");
      // The card reports its bounds with Kind Unspecified, the same kind ParseLocal gives to
      // movement dates.
      DateTime from = DateTime.SpecifyKind(fromLocal, DateTimeKind.Unspecified);
      DateTime to = DateTime.SpecifyKind(toLocal, DateTimeKind.Unspecified);
      // Equal bounds are allowed; with midnight values they give a one-day card, because
      // NormalizeEnd widens the upper bound.
      if (to < from) throw new InvalidOperationException("Inventory stock card range is invalid.");

      using (SqliteConnection c = _connections.Open())
      {
        // Resolution runs before any sums, so an unknown or duplicated uid fails with a specific
        // message instead of producing an empty card.
        Identity ident = ResolveIdentity(
          c,
          organizationId,
          productStableUid.Trim(),
          warehouseStableUid.Trim());
        InventoryStockCard card = new InventoryStockCard
        {
          OrganizationId = organizationId,
          ProductStableUid = productStableUid.Trim(),
          ProductName = ident.ProductName,
          WarehouseStableUid = warehouseStableUid.Trim(),
          WarehouseName = ident.WarehouseName,
          FromLocal = from,
          ToLocal = to
        };

        // Opening totals cover movements strictly before from, and the range query starts at from,
        // so no movement is counted twice.
        LoadOpening(c, organizationId, ident.ProductId, ident.WarehouseId, from, card);
        long qtyRunning = card.OpeningQuantityMicrounits;
        // Example: an opening value of 100, then an In costing 40 and an Out costing 25, gives
        // running values of 140 and 115; 115 becomes ClosingValueMinor.
        long valueRunning = card.OpeningValueMinor;

        using (SqliteCommand cmd = c.CreateCommand())
        {
          // Ordering by date and then id keeps the running totals the same from call to call when
          // several movements share a timestamp.
          cmd.CommandText =
            "SELECT\n" +
            "m.id,m.movement_date_local,d.document_type,d.document_number,\n" +
            "d.id,l.line_no,m.movement_kind,m.direction,\n" +
            "m.quantity_microunits,m.cost_total_minor,l.unit_code_snapshot\n" +
            "FROM inventory_movements m\n" +
            "JOIN accounting_documents d ON d.id=m.accounting_document_id\n" +
            "JOIN accounting_document_lines l ON l.id=m.accounting_document_line_id\n" +
            "WHERE m.organization_id=@organization\n" +
            "  AND m.product_dimension_value_id=@product\n" +
            "  AND m.warehouse_dimension_value_id=@warehouse\n" +
            "  AND m.movement_date_local>=@from\n" +
            "  AND m.movement_date_local<=@to\n" +
            "ORDER BY m.movement_date_local,m.id;";
          cmd.Parameters.AddWithValue("@organization", organizationId);
          cmd.Parameters.AddWithValue("@product", ident.ProductId);
          cmd.Parameters.AddWithValue("@warehouse", ident.WarehouseId);
          // from is formatted as given, so a midnight start covers the whole first day; to goes
          // through NormalizeEnd so that a midnight end covers the whole last day.
          cmd.Parameters.AddWithValue("@from", Normalize(from));
          cmd.Parameters.AddWithValue("@to", NormalizeEnd(to));
          using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read())
            {
              string direction = r.GetString(7);
              long quantity = r.GetInt64(8);
              long costTotal = r.GetInt64(9);
              long signedQty = InventoryQuantityPolicy.Signed(direction, quantity);
              long signedCost = direction == "In" ? costTotal : -costTotal;
              // checked arithmetic throws OverflowException instead of letting a running total
              // wrap around.
              qtyRunning = checked(qtyRunning + signedQty);
              valueRunning = checked(valueRunning + signedCost);
              card.Rows.Add(new InventoryStockCardRow
              {
                InventoryMovementId = r.GetInt64(0),
                MovementDateLocal = ParseLocal(r.GetString(1)),
                DocumentType = r.GetString(2),
                DocumentNumber = r.GetString(3),
                AccountingDocumentId = r.GetInt64(4),
                DocumentLineNo = r.GetInt32(5),
                MovementKind = r.GetString(6),
                Direction = direction,
                SignedQuantityMicrounits = signedQty,
                SignedCostMinor = signedCost,
                RunningQuantityMicrounits = qtyRunning,
                RunningInventoryValueMinor = valueRunning,
                UnitCodeSnapshot = r.IsDBNull(10) ? null : r.GetString(10)
              });
            }
        }

        // The closing figures equal the last running totals, or the opening totals when no
        // movement falls in the range.
        card.ClosingQuantityMicrounits = qtyRunning;
        card.ClosingValueMinor = valueRunning;
        return card;
      }
    }

    /// <summary>
    /// Looks up the active Product and Warehouse analytic values by stable uid. LIMIT 2 is enough
    /// to tell none, one and more than one apart, and any result other than exactly one row throws.
    /// </summary>
    private static Identity ResolveIdentity(
      SqliteConnection connection,
      long organizationId,
      string productStableUid,
      string warehouseStableUid)
    {
      long p;
      string pn;
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.CommandText =
          "SELECT v.id,v.display_name\n" +
          "FROM analytic_dimension_values v\n" +
          "JOIN analytic_dimension_types t ON t.id=v.dimension_type_id\n" +
          "WHERE t.code='Product'\n" +
          "  AND v.stable_uid=@uid\n" +
          "  AND v.is_active=1\n" +
          "LIMIT 2;";
        cmd.Parameters.AddWithValue("@uid", productStableUid);
        using (SqliteDataReader r = cmd.ExecuteReader())
        {
          if (!r.Read()) throw new InvalidOperationException("Inventory Product analytic not found.");
          p = r.GetInt64(0);
          pn = r.GetString(1);
          // A second row means the uid is not unique among active Product values, so the id picked
          // would be arbitrary.
          if (r.Read()) throw new InvalidOperationException("Inventory Product analytic is ambiguous.");
        }
      }
      long w;
      string wn;
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.CommandText =
          "SELECT v.id,v.display_name\n" +
          "FROM analytic_dimension_values v\n" +
          "JOIN analytic_dimension_types t ON t.id=v.dimension_type_id\n" +
          "WHERE t.code='Warehouse'\n" +
          "  AND v.stable_uid=@uid\n" +
          "  AND v.is_active=1\n" +
          "LIMIT 2;";
        cmd.Parameters.AddWithValue("@uid", warehouseStableUid);
        using (SqliteDataReader r = cmd.ExecuteReader())
        {
          if (!r.Read()) throw new InvalidOperationException("Inventory Warehouse analytic not found.");
          w = r.GetInt64(0);
          wn = r.GetString(1);
          if (r.Read()) throw new InvalidOperationException("Inventory Warehouse analytic is ambiguous.");
        }
      }

      return new Identity { ProductId = p, ProductName = pn, WarehouseId = w, WarehouseName = wn };
    }

    /// <summary>
    /// Writes the net quantity and value of all movements before from into the card. COALESCE turns
    /// the NULL sum of an empty set into 0, so a pair with no earlier movements opens at zero.
    /// </summary>
    private static void LoadOpening(
      SqliteConnection connection,
      long organizationId,
      long productId,
      long warehouseId,
      DateTime from,
      InventoryStockCard card)
    {
      using (SqliteCommand cmd = connection.CreateCommand())
      {
        cmd.CommandText =
          "SELECT\n" +
          "COALESCE(SUM(CASE WHEN direction='In' THEN quantity_microunits ELSE -quantity_microunits END),0),\n" +
          "COALESCE(SUM(CASE WHEN direction='In' THEN cost_total_minor ELSE -cost_total_minor END),0)\n" +
          "FROM inventory_movements\n" +
          "WHERE organization_id=@organization\n" +
          "  AND product_dimension_value_id=@product\n" +
          "  AND warehouse_dimension_value_id=@warehouse\n" +
          "  AND movement_date_local<@from;";
        cmd.Parameters.AddWithValue("@organization", organizationId);
        cmd.Parameters.AddWithValue("@product", productId);
        cmd.Parameters.AddWithValue("@warehouse", warehouseId);
        cmd.Parameters.AddWithValue("@from", Normalize(from));
        using (SqliteDataReader r = cmd.ExecuteReader())
        {
          // An aggregate without GROUP BY returns a row even on empty input; if no row arrives,
          // the card's opening fields are left untouched.
          if (r.Read())
          {
            card.OpeningQuantityMicrounits = r.GetInt64(0);
            card.OpeningValueMinor = r.GetInt64(1);
          }
        }
      }
    }

    /// <summary>
    /// Maps null, empty or whitespace to DBNull so that optional SQL filters see NULL; any other
    /// value is trimmed.
    /// </summary>
    private static object Db(string value)
    {
      return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
    }

    /// <summary>
    /// Fixed-width, culture-invariant text, so text order in SQLite follows time order;
    /// milliseconds are kept and anything finer is dropped.
    /// </summary>
    private static string Normalize(DateTime value)
    {
      return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString(
        "yyyy-MM-ddTHH:mm:ss.fff",
        System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A value at exactly midnight means the whole day: D 00:00:00.000 becomes D 23:59:59.999. A
    /// value with any time of day is kept as given, so callers can pass an exact cut-off.
    /// </summary>
    private static string NormalizeEnd(DateTime value)
    {
      DateTime local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
      if (local.TimeOfDay == TimeSpan.Zero)
        local = local.Date.AddDays(1).AddMilliseconds(-1);
      return Normalize(local);
    }

    /// <summary>
    /// Parses stored movement dates in the same format Normalize writes; a value in any other
    /// format throws FormatException.
    /// </summary>
    private static DateTime ParseLocal(string value)
    {
      return DateTime.SpecifyKind(
        DateTime.ParseExact(
          value,
          "yyyy-MM-ddTHH:mm:ss.fff",
          System.Globalization.CultureInfo.InvariantCulture),
        DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Holds the ids and display names found by ResolveIdentity: the ids drive the movement queries
    /// and the names go onto the card.
    /// </summary>
    private sealed class Identity
    {
      public long ProductId { get; set; }
      public string ProductName { get; set; }
      public long WarehouseId { get; set; }
      public string WarehouseName { get; set; }
    }
  }
}

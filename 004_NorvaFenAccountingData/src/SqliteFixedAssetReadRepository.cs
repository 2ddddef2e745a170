/*
 * Reads the fixed-asset register for display. List and Card both derive each asset's gross cost
 * and accumulated depreciation by summing its movement deltas, and show a blank location name when
 * none is set. Card returns one asset and adds its individual movements in date order. Both
 * methods only read and open no transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;
public sealed class SqliteFixedAssetReadRepository
{
 private readonly IAccountingConnectionFactory _c; public SqliteFixedAssetReadRepository(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// The LEFT JOINs keep assets that have no movements, and COALESCE turns their sums into 0. l.name
 /// is in the GROUP BY so that the location column can be selected beside the aggregates. Rows are
 /// ordered by inventory number, with id breaking ties.
 /// </summary>
 public IList<FixedAssetRegisterRow> List(long organizationId){var rows=new List<FixedAssetRegisterRow>();using var cn=_c.Open();using var cmd=cn.CreateCommand();cmd.CommandText="SELECT fa.id,fa.stable_uid,fa.inventory_number,fa.name,fa.status,COALESCE(l.name,''),fa.currency_code,COALESCE(SUM(m.gross_cost_delta_minor),0),COALESCE(SUM(m.accumulated_depreciation_delta_minor),0) FROM fixed_assets fa LEFT JOIN fixed_asset_locations l ON l.id=fa.location_id LEFT JOIN fixed_asset_movements m ON m.fixed_asset_id=fa.id WHERE fa.organization_id=@o GROUP BY fa.id,fa.stable_uid,fa.inventory_number,fa.name,fa.status,l.name,fa.currency_code ORDER BY fa.inventory_number,fa.id;";cmd.Parameters.AddWithValue("@o",organizationId);using var r=cmd.ExecuteReader();while(r.Read())rows.Add(new FixedAssetRegisterRow{Id=r.GetInt64(0),StableUid=r.GetString(1),InventoryNumber=r.GetString(2),Name=r.GetString(3),Status=r.GetString(4),LocationName=r.GetString(5),CurrencyCode=r.GetString(6),GrossCostMinor=r.GetInt64(7),AccumulatedDepreciationMinor=r.GetInt64(8)});return rows;}
 /// <summary>
 /// Card filters by asset id alone, not by organization, and throws if the asset does not exist.
 /// Its summary row has the same columns and mapping as a List row.
 /// </summary>
 public FixedAssetCard Card(long assetId){FixedAssetRegisterRow? asset=null;using var cn=_c.Open();using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT fa.id,fa.stable_uid,fa.inventory_number,fa.name,fa.status,COALESCE(l.name,''),fa.currency_code,COALESCE(SUM(m.gross_cost_delta_minor),0),COALESCE(SUM(m.accumulated_depreciation_delta_minor),0) FROM fixed_assets fa LEFT JOIN fixed_asset_locations l ON l.id=fa.location_id LEFT JOIN fixed_asset_movements m ON m.fixed_asset_id=fa.id WHERE fa.id=@id GROUP BY fa.id,fa.stable_uid,fa.inventory_number,fa.name,fa.status,l.name,fa.currency_code;";cmd.Parameters.AddWithValue("@id",assetId);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("FixedAsset not found.");asset=new FixedAssetRegisterRow{Id=r.GetInt64(0),StableUid=r.GetString(1),InventoryNumber=r.GetString(2),Name=r.GetString(3),Status=r.GetString(4),LocationName=r.GetString(5),CurrencyCode=r.GetString(6),GrossCostMinor=r.GetInt64(7),AccumulatedDepreciationMinor=r.GetInt64(8)};}
 // Movements are ordered by date, then by id for entries on the same day. The stored date text is
 // read with DateTime.Parse. A NULL reverses id or memo maps to null.
 var card=new FixedAssetCard{Asset=asset}; using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT id,movement_date_local,movement_kind,gross_cost_delta_minor,accumulated_depreciation_delta_minor,accounting_document_id,reverses_movement_id,memo FROM fixed_asset_movements WHERE fixed_asset_id=@id ORDER BY movement_date_local,id;";cmd.Parameters.AddWithValue("@id",assetId);using var r=cmd.ExecuteReader();while(r.Read())card.Movements.Add(new FixedAssetMovementRow{Id=r.GetInt64(0),DateLocal=DateTime.Parse(r.GetString(1)),Kind=r.GetString(2),GrossDeltaMinor=r.GetInt64(3),AccumulatedDeltaMinor=r.GetInt64(4),AccountingDocumentId=r.GetInt64(5),ReversesMovementId=r.IsDBNull(6)?(long?)null:r.GetInt64(6),Memo=r.IsDBNull(7)?null:r.GetString(7)});}return card;}
}

/*
 * Moves a fixed asset to another location within one SQLite transaction. Transfer checks its
 * input, reads the asset's organization, current location and status, and confirms that the target
 * location is active and belongs to the same organization. It then records a location event and
 * updates the asset in a single batch before committing, so the event's from-location is the
 * location read at the start.
 */
using System;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data;

public sealed class SqliteFixedAssetLocationService
{
    private readonly IAccountingConnectionFactory _c;
    public SqliteFixedAssetLocationService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
    public void Transfer(long assetId, long toLocationId, DateTime effectiveDate, string reason, long? userId, DateTime utcNow)
    {
        // After trimming, the reason must have at least three characters: " ab " fails and "abc"
        // passes. A default effective date is rejected.
        if (assetId <= 0 || toLocationId <= 0 || effectiveDate == default || string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3) throw new InvalidOperationException("FixedAsset transfer input is invalid.");
        // The reads and writes share one transaction. An exception before Commit leaves it
        // uncommitted, and disposing it rolls the work back.
        using var cn=_c.Open(); using var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn); long organization; long? fromLocation; string status;
        // A NULL location_id becomes a null from-location on the event row. A Disposed asset stops
        // the transfer here, before any write.
        using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT organization_id,location_id,status FROM fixed_assets WHERE id=@id;";cmd.Parameters.AddWithValue("@id",assetId);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("FixedAsset not found.");organization=r.GetInt64(0);fromLocation=r.IsDBNull(1)?(long?)null:r.GetInt64(1);status=r.GetString(2);if(status=="Disposed")throw new InvalidOperationException("Disposed FixedAsset cannot be transferred.");}
        // The count must be exactly 1. An inactive location, a location of another organization or
        // an unknown id gives 0 and aborts.
        using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM fixed_asset_locations WHERE id=@id AND organization_id=@o AND is_active=1;";cmd.Parameters.AddWithValue("@id",toLocationId);cmd.Parameters.AddWithValue("@o",organization);if(Convert.ToInt64(cmd.ExecuteScalar())!=1L)throw new InvalidOperationException("Target FixedAsset location is invalid.");}
        // The UPDATE repeats the Disposed guard in SQL. The effective date is stored as
        // yyyy-MM-dd, and the timestamp as round-trip UTC text.
        using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO fixed_asset_location_events(fixed_asset_id,from_location_id,to_location_id,effective_date_local,reason,created_at_utc,created_by_user_id) VALUES(@a,@f,@t,@date,@reason,@now,@u); UPDATE fixed_assets SET location_id=@t,updated_at_utc=@now WHERE id=@a AND status<>'Disposed';";cmd.Parameters.AddWithValue("@a",assetId);cmd.Parameters.AddWithValue("@f",(object?)fromLocation??DBNull.Value);cmd.Parameters.AddWithValue("@t",toLocationId);cmd.Parameters.AddWithValue("@date",effectiveDate.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@reason",reason.Trim());cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@u",(object?)userId??DBNull.Value);cmd.ExecuteNonQuery();}
        tx.Commit();
    }
}

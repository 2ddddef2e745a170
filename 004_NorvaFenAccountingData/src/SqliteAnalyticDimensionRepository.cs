/*
 * Maps a dimension type code and a value uid to the database ids of an active analytic dimension
 * type and value, and can register a new value before resolving it. Both public methods normalize
 * their codes through DemandCode. EnsureExternalValue writes the value in its own transaction,
 * then calls Resolve on a fresh connection, so the returned ids are read from the committed row.
 */
using System;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Resolver for DB-backed analytic dimensions.
    /// Accounting code translates domain tokens into stable active dimension keys.
    /// Missing, inactive or duplicate mappings fail closed.
    /// </summary>
    public sealed class SqliteAnalyticDimensionRepository : IAnalyticDimensionResolver
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAnalyticDimensionRepository(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public ResolvedAnalyticDimension Resolve(string dimensionTypeCode, string dimensionValueStableUid)
        {
            var typeCode = DemandCode(dimensionTypeCode, "dimension type");
            var valueUid = DemandCode(dimensionValueStableUid, "dimension value");
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // Both the type and the value must be active. LIMIT 2 fetches just enough rows to
                // tell a unique match from a duplicate without reading every match.
                command.CommandText =
@"SELECT t.id,v.id
FROM analytic_dimension_types t
JOIN analytic_dimension_values v
  ON v.dimension_type_id=t.id
WHERE t.code=@type
  AND v.stable_uid=@uid
  AND t.is_active=1
  AND v.is_active=1
LIMIT 2;";
                command.Parameters.AddWithValue("@type", typeCode);
                command.Parameters.AddWithValue("@uid", valueUid);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException(
                            "Accounting analytic dimension is not configured: " +
                            typeCode + "/" + valueUid + ".");
                    var resolved = new ResolvedAnalyticDimension
                    {
                        DimensionTypeId = reader.GetInt64(0),
                        DimensionValueId = reader.GetInt64(1)
                    };
                    // A second row means the same type code and uid matched twice, and this is
                    // rejected rather than picking one of them.
                    if (reader.Read())
                        throw new InvalidOperationException(
                            "Duplicate accounting analytic dimension detected.");
                    return resolved;
                }
            }
        }

        /// <summary>Creates the dimension value if it does not exist yet, then resolves it.</summary>
        public ResolvedAnalyticDimension EnsureExternalValue(string dimensionTypeCode,string stableUid,
            string displayName,string externalSystem,string externalKey)
        {
            string type=DemandCode(dimensionTypeCode,"dimension type");
            string uid=DemandCode(stableUid,"dimension value");
            // Unlike the codes, the display name has no length limit here; a null or
            // whitespace-only name is rejected.
            string name=(displayName??string.Empty).Trim();
            if(name.Length==0)throw new InvalidOperationException("Dimension display name is required.");
            using(var connection=_connections.Open())
            using(var transaction=SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                long typeId;
                using(var typeCommand=connection.CreateCommand())
                {
                    typeCommand.Transaction=transaction;
                    typeCommand.CommandText=
@"SELECT id
FROM analytic_dimension_types
WHERE code=@code
  AND is_active=1
LIMIT 1;";
                    typeCommand.Parameters.AddWithValue("@code",type);
                    // ExecuteScalar returns null when no active type has the code. LIMIT 1 takes a
                    // single id even if several active types share the code.
                    var raw=typeCommand.ExecuteScalar();
                    if(raw==null)throw new InvalidOperationException(
                        "Unknown/inactive analytic dimension type: "+type+".");
                    typeId=Convert.ToInt64(raw);
                }
                using(var value=connection.CreateCommand())
                {
                    value.Transaction=transaction;
                    // When an existing row makes the insert be ignored, that row's display name,
                    // external fields and active flag stay as they were. An existing inactive
                    // value therefore makes the closing Resolve throw as not configured.
                    value.CommandText=
@"INSERT OR IGNORE INTO analytic_dimension_values(
dimension_type_id,stable_uid,display_name,external_system,external_key,is_active)
VALUES(@type,@uid,@name,@system,@key,1);";
                    value.Parameters.AddWithValue("@type",typeId);
                    value.Parameters.AddWithValue("@uid",uid);
                    value.Parameters.AddWithValue("@name",name);
                    // A blank external system or key is stored as NULL; otherwise the trimmed text
                    // is stored.
                    value.Parameters.AddWithValue("@system",string.IsNullOrWhiteSpace(externalSystem)
                        ? (object)DBNull.Value : externalSystem.Trim());
                    value.Parameters.AddWithValue("@key",string.IsNullOrWhiteSpace(externalKey)
                        ? (object)DBNull.Value : externalKey.Trim());
                    value.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            return Resolve(type,uid);
        }

        /// <summary>
        /// Trims the value and accepts 1 to 128 characters: "  Dept  " becomes "Dept", while null,
        /// whitespace or a 129-character code throws. The name argument only labels the error
        /// message.
        /// </summary>
        private static string DemandCode(string value, string name)
        {
            var result = (value ?? string.Empty).Trim();
            if (result.Length == 0 || result.Length > 128)
                throw new InvalidOperationException(
                    "Accounting " + name + " code is invalid.");
            return result;
        }
    }
}

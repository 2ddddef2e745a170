/*
 * Registers a new indirect-tax code as an Active row and returns its row id, passing code,
 * direction and currency through the core policy helpers before the insert.
 */
using System;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    /// <summary>Deterministic writable-layer registry for indirect/tax identifiers.</summary>
    public sealed class SqliteIndirectTaxCodeService
    {
        readonly IAccountingConnectionFactory _connectionFactory;
        public SqliteIndirectTaxCodeService(IAccountingConnectionFactory c) { _connectionFactory = c ?? throw new ArgumentNullException("c"); }
        /// <summary>
        /// Rejects a missing draft, a non-positive organization or a blank name up front. The name
        /// is trimmed, the created and updated stamps get the same UTC value, and a null user is
        /// stored as NULL. No explicit transaction is opened; the insert and last_insert_rowid()
        /// share one command, so the returned id is this row's.
        /// </summary>
        public long Create(IndirectTaxCodeDraft x, long? user, DateTime utc)
        {
            if (x == null || x.OrganizationId <= 0 || string.IsNullOrWhiteSpace(x.Name)) throw new InvalidOperationException("Indirect-tax code draft is invalid.");
            using (SqliteConnection c = _connectionFactory.Open()) using (SqliteCommand q = c.CreateCommand())
            {
                q.CommandText="INSERT INTO indirect_tax_codes(stable_uid,organization_id,code,name,tax_direction,currency_code,state,created_at_utc,created_by_user_id,updated_at_utc)VALUES(@u,@o,@c,@n,@d,@cur,'Active',@now,@by,@now);SELECT last_insert_rowid();";
                q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant()); q.Parameters.AddWithValue("@o",x.OrganizationId); q.Parameters.AddWithValue("@c",IndirectTaxPolicy.Code(x.Code)); q.Parameters.AddWithValue("@n",x.Name.Trim()); q.Parameters.AddWithValue("@d",IndirectTaxDirections.Demand(x.Direction)); q.Parameters.AddWithValue("@cur",IndirectTaxPolicy.Currency(x.CurrencyCode)); q.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o")); q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);
                return Convert.ToInt64(q.ExecuteScalar());
            }
        }
    }
}

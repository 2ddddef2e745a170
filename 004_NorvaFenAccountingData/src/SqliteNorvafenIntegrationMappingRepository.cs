/*
 * Maps an external source's organization key, or its customer or supplier record, onto the
 * internal Accounting organization or counterparty for one integration connection. Each method
 * checks its inputs, opens its own connection and runs one parameterized query that reads no more
 * than two rows. A second row is treated as an ambiguous mapping and raises an error. The injected
 * connection factory is the only shared state.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Integration;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteNorvafenIntegrationMappingRepository
    {
        /// <summary>
        /// Every call opens and disposes its own connection from this factory, so no connection
        /// outlives a single resolve.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        public SqliteNorvafenIntegrationMappingRepository(IAccountingConnectionFactory connections)
        { _connections=connections ?? throw new ArgumentNullException("connections"); }
        /// <summary>
        /// Returns the organization whose mapping is active on the given local date. Both ends of
        /// the effective range are inclusive, and an open effective_to means no end. A missing or
        /// ambiguous mapping throws rather than returning a default.
        /// </summary>
        public long ResolveOrganization(long connectionId,string sourceOrganizationKey,DateTime accountingDateLocal)
        {
            if(connectionId<=0L || string.IsNullOrWhiteSpace(sourceOrganizationKey)) throw new InvalidOperationException("NorvaFen organization mapping identity is incomplete.");
            // The invariant culture keeps the date as yyyy-MM-dd under any current culture, so the
            // query's text comparisons against stored dates order correctly.
            string date=accountingDateLocal.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); long? id=null; int n=0;
            using(var c=_connections.Open())
            using(var q=c.CreateCommand())
            {
                // LIMIT 2 is enough to tell zero, one or several matches apart. The ORDER BY has
                // no effect on the outcome, because any second row throws.
                q.CommandText=@"SELECT m.organization_id
FROM integration_organization_map m
JOIN organizations o ON o.id=m.organization_id
WHERE m.connection_id=@connection
  AND m.source_organization_key=@key
  AND m.is_active=1
  AND o.is_active=1
  AND m.effective_from<=@date
  AND (m.effective_to IS NULL OR m.effective_to>=@date)
ORDER BY m.effective_from DESC,m.id DESC
LIMIT 2;";
                // The key is trimmed before matching, but the error message below quotes the
                // caller's untrimmed value.
                q.Parameters.AddWithValue("@connection",connectionId); q.Parameters.AddWithValue("@key",sourceOrganizationKey.Trim()); q.Parameters.AddWithValue("@date",date);
                // n counts the rows read, at most two, and only the first row's id is kept.
                using(var r=q.ExecuteReader()) while(r.Read()){ n++; if(n==1) id=r.GetInt64(0); }
            }
            if(n==0) throw new InvalidOperationException("No active Accounting organization mapping for NorvaFen key '"+sourceOrganizationKey+"'.");
            if(n>1) throw new InvalidOperationException("Overlapping Accounting organization mappings detected.");
            return id.Value;
        }
        /// <summary>
        /// A missing mapping returns null here instead of throwing. Duplicates still throw. The
        /// entity type must be exactly "Customer" or "Supplier", compared case-sensitively.
        /// </summary>
        public ResolvedNorvafenCounterparty ResolveCounterparty(long connectionId,string sourceEntityType,long sourceEntityId)
        {
            if(connectionId<=0L || sourceEntityId<=0L || (sourceEntityType!="Customer" && sourceEntityType!="Supplier")) throw new InvalidOperationException("NorvaFen counterparty mapping identity is invalid.");
            using(var c=_connections.Open())
            using(var q=c.CreateCommand())
            {
                q.CommandText=@"SELECT c.id,c.stable_uid
FROM integration_counterparty_map m
JOIN counterparties c ON c.id=m.counterparty_id
WHERE m.connection_id=@connection
  AND m.source_entity_type=@type
  AND m.source_entity_id=@id
  AND m.is_active=1
  AND c.is_active=1
LIMIT 2;";
                // The source entity id is bound as its decimal text, not as an integer.
                q.Parameters.AddWithValue("@connection",connectionId); q.Parameters.AddWithValue("@type",sourceEntityType); q.Parameters.AddWithValue("@id",sourceEntityId.ToString());
                using(var r=q.ExecuteReader())
                {
                    if(!r.Read()) return null;
                    ResolvedNorvafenCounterparty result=new ResolvedNorvafenCounterparty(); result.CounterpartyId=r.GetInt64(0); result.CounterpartyStableUid=r.GetString(1);
                    // A second successful Read means more than one active mapping, so the result
                    // built from the first row is discarded.
                    if(r.Read()) throw new InvalidOperationException("Duplicate NorvaFen counterparty mapping detected.");
                    return result;
                }
            }
        }
    }
}

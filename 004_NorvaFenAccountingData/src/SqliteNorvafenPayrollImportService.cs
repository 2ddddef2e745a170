/*
 * Imports NorvaFen payroll snapshots into the accounting SQLite store and serves them back per
 * organization. Receive checks the event envelope and payload and confirms that the connection
 * belongs to the sending installation. It then appends each new source version of a payroll
 * document inside one transaction and treats an exact replay as a no-op. List, History and
 * Employees read under a View check, and only List-visible documents can be viewed in History or
 * bound. Bind maps a source employee to a local employee and writes an audit entry, re-checking
 * rights inside its own write transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteNorvafenPayrollImportService
    {
        /// <summary>
        /// Each method opens and disposes its own connection from this factory.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        public SqliteNorvafenPayrollImportService(IAccountingConnectionFactory connections)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            _connections = connections;
        }

        /// <summary>
        /// Returns true when a new version row was inserted. Returns false when this exact version
        /// was already stored with the same payload hash and event id.
        /// </summary>
        public bool Receive(long connectionId, IntegrationEventEnvelope e, DateTime utcNow)
        {
            IntegrationEventPolicy.DemandValid(e);
            NorvafenPayrollSnapshot p = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenPayrollSnapshot>(e.PayloadJson);
            NorvafenPayrollSnapshotPolicy.Demand(e, p);
            // Both keys are stored in uppercase "D" form so that the upper(...) comparisons in
            // List and Bind match. Guid.Parse throws on a non-GUID organization key before any
            // database work.
            string source = e.SourceInstallationId.ToString("D").ToUpperInvariant();
            string organization = Guid.Parse(e.OrganizationExternalKey).ToString("D").ToUpperInvariant();
            // The ownership check, the consistency checks against stored versions and the insert
            // all run in this one transaction and commit together.
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (SqliteCommand s = Q(connection, tx, "SELECT source_installation_id FROM integration_connections WHERE id=@c AND connection_type='NorvaFen';", "@c", connectionId))
                {
                    Guid owner;
                    // A missing connection, a non-NorvaFen connection or a non-GUID stored id gives
                    // a null or unparsable scalar. That fails TryParse and is rejected just like a
                    // different owner.
                    if (!Guid.TryParse(Convert.ToString(s.ExecuteScalar()), out owner) || owner != e.SourceInstallationId)
                        throw new InvalidOperationException("Зарплатня належить іншому джерелу NorvaFen.");
                }
                // Every stored version of this document is read, not just the latest, so the
                // incoming version is checked against all of them.
                using (SqliteCommand check = Q(connection, tx,
                    "SELECT source_version,status,snapshot_sha256,employee_source_id,period_from,period_to_exclusive,accrued_minor,payable_minor,payload_sha256,event_id,source_organization_key\nFROM norvafen_payroll_snapshots WHERE source_installation_id=@s AND source_document_id=@d;",
                    "@s", source, "@d", p.PayrollDocumentId))
                using (SqliteDataReader reader = check.ExecuteReader())
                {
                    bool exists = false; while (reader.Read()) {
                        // These fields must never change across versions: snapshot hash (compared
                        // in the lowercase form it is stored in), employee, period bounds, accrued
                        // and payable amounts, and organization key. Status, paid amount and cash
                        // movement may differ.
                        if (reader.GetString(2) != p.SnapshotSha256.ToLowerInvariant() || reader.GetInt64(3) != p.EmployeeId || reader.GetString(4) != p.PeriodFrom || reader.GetString(5) != p.PeriodToExclusive || reader.GetInt64(6) != p.AccruedMinor || reader.GetInt64(7) != p.PayableMinor || reader.GetString(10) != organization)
                            throw new InvalidOperationException("Незмінний зарплатний розрахунок має суперечливу версію.");
                        // A move in either direction between Paid and Cancelled is rejected
                        // against any stored version. For example, stored version 1 Paid and
                        // incoming version 2 Cancelled throws.
                        if ((reader.GetString(1)=="Paid" && p.Status=="Cancelled") || (reader.GetString(1)=="Cancelled" && p.Status=="Paid"))
                            throw new InvalidOperationException("Виплачений розрахунок не можна скасувати без окремого повернення коштів.");
                        // A repeat of an already stored version must carry the same payload hash
                        // and event id, compared case-insensitively because the event id is stored
                        // uppercase. It is then only flagged, and after the loop the transaction
                        // commits and false is returned without inserting.
                        if (reader.GetInt64(0) == e.SourceEntityVersion)
                        {
                            if (!string.Equals(reader.GetString(8),e.PayloadSha256,StringComparison.OrdinalIgnoreCase)||!string.Equals(reader.GetString(9),e.EventId.ToString("D"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Версія зарплатні повторно надійшла з іншим вмістом або ID.");
                            exists=true;
                        }
                    } if(exists){tx.Commit();return false;}}
                // Hashes are lowercased and the timestamp is written as an ISO round-trip "o"
                // string in UTC. Null values such as an absent cash movement id become DBNull in
                // Q.
                using (SqliteCommand insert=Q(connection,tx,"INSERT INTO norvafen_payroll_snapshots(connection_id,source_installation_id,source_organization_key,source_document_id,source_version,event_id,employee_source_id,employee_name,period_from,period_to_exclusive,status,accrued_minor,payable_minor,paid_minor,cash_movement_source_id,snapshot_sha256,payload_json,payload_sha256,received_at_utc)\nVALUES(@c,@s,@org,@doc,@v,@event,@employee,@name,@from,@to,@status,@accrued,@payable,@paid,@cash,@snapshot,@json,@hash,@now);",
                    "@c",connectionId,"@s",source,"@org",organization,"@doc",p.PayrollDocumentId,"@v",e.SourceEntityVersion,"@event",e.EventId.ToString("D").ToUpperInvariant(),"@employee",p.EmployeeId,"@name",p.EmployeeName,"@from",p.PeriodFrom,"@to",p.PeriodToExclusive,"@status",p.Status,"@accrued",p.AccruedMinor,"@payable",p.PayableMinor,"@paid",p.PaidMinor,"@cash",p.CashMovementId,"@snapshot",p.SnapshotSha256.ToLowerInvariant(),"@json",e.PayloadJson,"@hash",e.PayloadSha256.ToLowerInvariant(),"@now",utcNow.ToUniversalTime().ToString("o")))insert.ExecuteNonQuery();
                tx.Commit();return true;
            }
        }
        /// <summary>
        /// Returns the newest version of each document from this connection's installation whose
        /// organization mapping to organizationId is active and covers the whole period. The
        /// mapping must start on or before period_from and end on or after the day before
        /// period_to_exclusive, the last day of the period. Employee fields are null until Bind
        /// maps the source employee for this organization.
        /// </summary>
        public List<NorvafenPayrollRecord> List(long connectionId,long organizationId,long? actor)
        {
            DemandRead(organizationId,actor);var result=new List<NorvafenPayrollRecord>();
            // For Paid snapshots the newest inbox event for the cash movement gives the status
            // label, and its payload is cross-checked. It must be a CashOut referencing this
            // payroll with the same movement, shift and register ids and a signed amount equal to
            // minus PaidMinor. For example, PaidMinor 125000 needs SignedAmountMinor -125000. Any
            // mismatch replaces the label with a manual-review warning.
            using(SqliteConnection c=_connections.Open())using(SqliteCommand q=Q(c,null,"SELECT p.id,p.payload_json,m.employee_id,e.display_name,p.received_at_utc,\n COALESCE((SELECT CASE WHEN i.state='Applied' AND EXISTS(SELECT 1 FROM integration_application_evidence a WHERE a.integration_inbox_id=i.id AND a.organization_id=@org AND a.journal_entry_id IS NOT NULL) THEN 'Касовий документ проведено'\n WHEN i.state='Applied' THEN 'Касовий документ: перевірте організацію'\n WHEN i.state='NeedsReview' THEN 'Касова виплата потребує перевірки'\n WHEN i.state='Rejected' THEN 'Касову подію відхилено'\n ELSE 'Касову подію отримано' END\n FROM integration_inbox i JOIN integration_connections ic ON ic.id=i.connection_id\n WHERE upper(i.source_installation_id)=p.source_installation_id AND i.source_entity_type='CashMovement'\n AND i.source_entity_id=CAST(p.cash_movement_source_id AS TEXT) AND upper(i.organization_external_key)=p.source_organization_key\n ORDER BY i.id DESC LIMIT 1),'Касову подію ще не імпортовано'),\n (SELECT i.payload_json FROM integration_inbox i WHERE upper(i.source_installation_id)=p.source_installation_id AND i.source_entity_type='CashMovement'\n AND i.source_entity_id=CAST(p.cash_movement_source_id AS TEXT) AND upper(i.organization_external_key)=p.source_organization_key ORDER BY i.id DESC LIMIT 1)\nFROM norvafen_payroll_snapshots p\nJOIN integration_connections source ON upper(source.source_installation_id)=p.source_installation_id AND source.id=@connection\nLEFT JOIN norvafen_payroll_employee_map m ON m.source_installation_id=p.source_installation_id AND m.source_organization_key=p.source_organization_key AND m.employee_source_id=p.employee_source_id AND m.organization_id=@org\nLEFT JOIN payroll_employees e ON e.id=m.employee_id\nWHERE EXISTS(SELECT 1 FROM integration_organization_map om WHERE om.connection_id=@connection AND upper(om.source_organization_key)=p.source_organization_key AND om.organization_id=@org AND om.is_active=1 AND date(om.effective_from)<=date(p.period_from) AND (om.effective_to IS NULL OR date(om.effective_to)>=date(p.period_to_exclusive,'-1 day')))\nAND p.source_version=(SELECT MAX(p2.source_version) FROM norvafen_payroll_snapshots p2 WHERE p2.source_installation_id=p.source_installation_id AND p2.source_document_id=p.source_document_id)\nORDER BY p.period_from DESC,p.source_document_id DESC;","@connection",connectionId,"@org",organizationId))using(SqliteDataReader r=q.ExecuteReader())while(r.Read()){var snapshot=NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenPayrollSnapshot>(r.GetString(1));var cashState=snapshot.Status=="Paid"?r.GetString(5):"Без касової виплати";if(snapshot.Status=="Paid"&&!r.IsDBNull(6)){var cash=NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenCashMovementPostedPayload>(r.GetString(6));if(cash.ReferenceType!="Payroll"||cash.ReferenceId!=snapshot.PayrollDocumentId||cash.CashMovementId!=snapshot.CashMovementId||cash.SignedAmountMinor!=-snapshot.PaidMinor.Value||cash.CashShiftId!=snapshot.CashShiftId||cash.CashRegisterId!=snapshot.CashRegisterId||cash.MovementType!="CashOut")cashState="Увага: касова подія не відповідає розрахунку. Потрібна ручна перевірка.";}result.Add(new NorvafenPayrollRecord{Id=r.GetInt64(0),Snapshot=snapshot,EmployeeId=r.IsDBNull(2)?(long?)null:r.GetInt64(2),EmployeeName=r.IsDBNull(3)?null:r.GetString(3),ReceivedAt=r.GetString(4),CashState=cashState});}return result;
        }
        /// <summary>
        /// Lists active UAH employees of the organization as binding targets, each named "display
        /// name · code".
        /// </summary>
        public List<NorvafenPayrollEmployeeOption> Employees(long organizationId,long?actor)
        {
            DemandRead(organizationId,actor);var result=new List<NorvafenPayrollEmployeeOption>();
            using(SqliteConnection c=_connections.Open())using(SqliteCommand q=Q(c,null,"SELECT id,code,display_name FROM payroll_employees WHERE organization_id=@org AND is_active=1 AND currency_code='UAH' ORDER BY display_name;","@org",organizationId))using(SqliteDataReader r=q.ExecuteReader())while(r.Read())result.Add(new NorvafenPayrollEmployeeOption{Id=r.GetInt64(0),Name=r.GetString(2)+" · "+r.GetString(1)});
            return result;
        }
        public List<NorvafenPayrollSnapshot> History(long connectionId,long organizationId,long id,long?actor)
        {
            // List acts as the visibility check: the id must be the newest visible version for
            // this organization. History then returns every version of that document, oldest
            // first.
            if(List(connectionId,organizationId,actor).Find(x=>x.Id==id)==null)throw new InvalidOperationException("Розрахунок недоступний для цієї організації.");var result=new List<NorvafenPayrollSnapshot>();
            using(SqliteConnection c=_connections.Open())using(SqliteCommand q=Q(c,null,"SELECT h.payload_json FROM norvafen_payroll_snapshots h JOIN norvafen_payroll_snapshots p ON p.id=@id AND p.source_installation_id=h.source_installation_id AND p.source_document_id=h.source_document_id ORDER BY h.source_version;","@id",id))using(SqliteDataReader r=q.ExecuteReader())while(r.Read())result.Add(NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenPayrollSnapshot>(r.GetString(0)));return result;
        }
        public void Bind(long connectionId,long organizationId,long recordId,long employeeId,string reason,long?actor,DateTime now)
        {
            // The trimmed reason must have at least 5 characters, and the untrimmed reason at most
            // 1000.
            if(string.IsNullOrWhiteSpace(reason)||reason.Trim().Length<5||reason.Length>1000)throw new InvalidOperationException("Вкажіть причину зіставлення (5–1000 символів).");
            // The ManageAccess check applies only once any accounting user exists. With no users,
            // anyone may bind.
            var access=new SqliteAccountingUserAccessService(_connections);if(access.HasUsers()){if(!actor.HasValue)throw new UnauthorizedAccessException("Потрібен вхід адміністратора.");access.DemandPermission(organizationId,actor.Value,"ManageAccess");}
            // Binding is limited to records that List shows for this connection and organization.
            var record=List(connectionId,organizationId,actor).Find(x=>x.Id==recordId);if(record==null)throw new InvalidOperationException("Розрахунок недоступний.");
            // Rights are checked again inside the write transaction. The actor must be an active
            // bootstrap administrator or hold an active Administrator role in this organization,
            // so a role revoked after the earlier check still blocks the write.
            using(SqliteConnection c=_connections.Open())using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){using(SqliteCommand q=Q(c,tx,"SELECT COUNT(*) FROM accounting_users;")){if(Convert.ToInt64(q.ExecuteScalar())>0){if(!actor.HasValue)throw new UnauthorizedAccessException("Потрібен вхід адміністратора.");using(SqliteCommand ok=Q(c,tx,"SELECT EXISTS(SELECT 1 FROM accounting_users u WHERE u.id=@u AND u.is_active=1 AND\n (u.is_bootstrap_administrator=1 OR EXISTS(SELECT 1 FROM organization_user_roles r WHERE r.organization_id=@org AND r.user_id=u.id AND r.is_active=1 AND r.role_code='Administrator')));","@u",actor.Value,"@org",organizationId))if(Convert.ToInt32(ok.ExecuteScalar())!=1)throw new UnauthorizedAccessException("Право зіставлення працівників відкликане.");}}
            // Repeats the organization mapping and period coverage rule from List inside the
            // transaction, so a mapping changed since the earlier check aborts the bind.
            using(SqliteCommand q=Q(c,tx,"SELECT EXISTS(SELECT 1 FROM norvafen_payroll_snapshots p JOIN integration_connections c ON upper(c.source_installation_id)=p.source_installation_id AND c.id=@connection\nJOIN integration_organization_map m ON m.connection_id=c.id AND upper(m.source_organization_key)=p.source_organization_key AND m.organization_id=@org AND m.is_active=1\nWHERE p.id=@id AND date(m.effective_from)<=date(p.period_from) AND (m.effective_to IS NULL OR date(m.effective_to)>=date(p.period_to_exclusive,'-1 day')));","@connection",connectionId,"@org",organizationId,"@id",recordId))if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new UnauthorizedAccessException("Мапінг організації розрахунку змінився.");
            // The mapping is keyed by source installation, organization key, source employee and
            // local organization. Rebinding overwrites the employee, reason, actor and time.
            // Because List joins this map on all versions of a document, the binding applies to
            // all of them.
            using(SqliteCommand up=Q(c,tx,"INSERT INTO norvafen_payroll_employee_map(source_installation_id,source_organization_key,employee_source_id,organization_id,employee_id,reason,changed_by_user_id,changed_at_utc)\nSELECT source_installation_id,source_organization_key,employee_source_id,@org,@employee,@reason,@actor,@now FROM norvafen_payroll_snapshots WHERE id=@id\nON CONFLICT(source_installation_id,source_organization_key,employee_source_id,organization_id) DO UPDATE SET employee_id=excluded.employee_id,reason=excluded.reason,changed_by_user_id=excluded.changed_by_user_id,changed_at_utc=excluded.changed_at_utc;","@org",organizationId,"@employee",employeeId,"@reason",reason.Trim(),"@actor",actor,"@now",now.ToUniversalTime().ToString("o"),"@id",recordId))up.ExecuteNonQuery();
            // The audit entry records the chosen local employee and the source employee id from
            // the snapshot. The mapping and the audit entry commit together or not at all.
            using(SqliteCommand audit=Q(c,tx,"INSERT INTO accounting_audit_log(organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)\nVALUES(@org,@u,'NORVAFEN_PAYROLL_EMPLOYEE_BOUND','NorvafenPayroll',@id,@reason,@details,@now);","@org",organizationId,"@u",actor,"@id",recordId.ToString(CultureInfo.InvariantCulture),"@reason",reason.Trim(),"@details","{\"EmployeeId\":"+employeeId.ToString(CultureInfo.InvariantCulture)+",\"SourceProfileId\":"+record.Snapshot.EmployeeId.ToString(CultureInfo.InvariantCulture)+"}","@now",now.ToUniversalTime().ToString("o")))audit.ExecuteNonQuery();tx.Commit();
            }
        }
        /// <summary>
        /// Requires a positive organization id. While no accounting users exist the View check is
        /// skipped. Otherwise an actor is required.
        /// </summary>
        private void DemandRead(long org,long?actor){if(org<=0)throw new ArgumentOutOfRangeException("org");var access=new SqliteAccountingUserAccessService(_connections);if(access.HasUsers()){if(!actor.HasValue)throw new UnauthorizedAccessException("Потрібен вхід у Бухгалтерію.");access.DemandPermission(org,actor.Value,"View");}}
        private static SqliteCommand Q(SqliteConnection c,SqliteTransaction tx,string sql,params object[]args){var command=c.CreateCommand();command.Transaction=tx;command.CommandText=sql;for(int i=0;i<args.Length;i+=2)command.Parameters.AddWithValue((string)args[i],args[i+1]??DBNull.Value);return command;}
    }
}

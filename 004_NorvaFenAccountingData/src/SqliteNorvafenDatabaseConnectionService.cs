/*
 * Registers, refreshes, enables and summarizes NorvaFen sources in the accounting SQLite database.
 * A source can be a local database file, a remote gateway reached by URL and token, or an Internet
 * relay pairing identified by a grant. Each registration path validates its inputs and probes the
 * source before opening a write transaction. Inside one transaction it checks the organization,
 * looks for clashing rows by path, endpoint or installation GUID, inserts or updates
 * integration_connections, applies the organization mapping and writes an audit row, then commits.
 * ProbeAndRefresh re-probes a stored row through the transport it records and writes back only
 * probe status. List and GetConnection share ReadConnection, which depends on a fixed column order
 * in their SELECTs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Алгоритм реєстрації / оновлення підключення NorvaFen:
    /// 1) Demand активної організації й непорожнього reason.
    /// 2) Відкрити обрану базу як read-only через probe-сервіс.
    /// 3) Знайти існуючі зв'язки за шляхом і за installation GUID всередині
    ///    одного IMMEDIATE-транзакції. Якщо знайдено кілька конфліктних
    ///    рядків або installation незбігається — заборонити підключення.
    /// 4) Для свіжого підключення вставити integration_connections у state
    ///    'Ready' і вменити відповідну бухгалтерську організацію.
    /// 5) Для існуючого підключення оновити probe-статистику і
    ///    залишити sync_cursor_outbox_id незмінним.
    /// 6) Стабільна organization↔store identity має один активний рядок. Якщо нова
    ///    ефективна дата раніша за поточний рядок для того самого store, його потрібно
    ///    просунути назад, щоб майбутні моменти часу мали одну однозначну організацію.
    /// 7) Audit-запис формується лише після успішного probe і в тій самій транзакції.
    /// </summary>
    public sealed class SqliteNorvafenDatabaseConnectionService
    {
        /// <summary>
        /// Every access to the accounting database in this class opens a fresh connection from this
        /// factory and disposes it in a using block, so no connection or transaction outlives a
        /// single method call.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        /// <summary>
        /// Local-file probe, created by the constructor rather than injected. Register, ProbePath
        /// and the local-file branch of ProbeAndRefresh go through this instance.
        /// </summary>
        private readonly NorvafenDatabaseProbeService _probe;
        /// <summary>
        /// Gateway client instance used only inside ProbeRemote and ProbeRemotePinned. Remote
        /// registration and remote refresh reach it through those two methods, while the static
        /// helpers of the same class are called directly.
        /// </summary>
        private readonly NorvafenRemoteGatewayClient _remote;

        /// <summary>
        /// Only the connection factory is injected; the probe service and gateway client are built
        /// here, so callers cannot substitute them.
        /// </summary>
        public SqliteNorvafenDatabaseConnectionService(
            IAccountingConnectionFactory connections)
        {
            // A null factory fails at construction rather than at the first database call.
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _probe = new NorvafenDatabaseProbeService();
            _remote = new NorvafenRemoteGatewayClient();
        }

        /// <summary>
        /// Lists every NorvaFen connection together with the organization in force on the given
        /// accounting date.
        /// </summary>
        public IList<NorvafenDatabaseConnectionRow> List(DateTime accountingDateLocal)
        {
            // Filled row by row from the reader; an empty list is returned when no NorvaFen rows
            // exist.
            var result = new List<NorvafenDatabaseConnectionRow>();
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // The two correlated subqueries repeat the same filter and ORDER BY, so the
                // organization id and name come from the same mapping row: active, keyed by the
                // connection's own store id, covering @date, latest effective_from first, higher
                // id breaking ties. A connection that has a relay row is reported as InternetRelay
                // with the relay's service URL; otherwise the stored transport and endpoint are
                // shown. The column order must match the indexes ReadConnection reads.
                command.CommandText =
                    @"SELECT
c.id,c.stable_uid,c.display_name,c.source_installation_id,
c.source_database_path,c.source_store_global_id,c.source_schema_version,
c.source_table_count,c.source_outbox_max_id,c.sync_cursor_outbox_id,
c.is_enabled,c.last_probe_state,c.last_probe_message,
c.last_probe_at_utc,c.last_sync_at_utc,c.last_success_at_utc,
c.last_sync_state,c.last_sync_message,c.last_sync_read_count,
c.last_sync_received_count,c.last_sync_skipped_count,
(SELECT COUNT(*) FROM integration_inbox i WHERE i.connection_id=c.id AND i.state='Received'),
(SELECT COUNT(*) FROM integration_inbox i WHERE i.connection_id=c.id AND i.state='NeedsReview'),
(SELECT m.organization_id
 FROM integration_organization_map m
 WHERE m.connection_id=c.id
   AND m.source_organization_key=c.source_store_global_id
   AND m.is_active=1
   AND date(m.effective_from)<=date(@date)
   AND (m.effective_to IS NULL OR date(m.effective_to)>=date(@date))
 ORDER BY m.effective_from DESC,m.id DESC
 LIMIT 1) AS organization_id,
(SELECT o.display_name
 FROM integration_organization_map m
 JOIN organizations o ON o.id=m.organization_id
 WHERE m.connection_id=c.id
   AND m.source_organization_key=c.source_store_global_id
   AND m.is_active=1
   AND date(m.effective_from)<=date(@date)
   AND (m.effective_to IS NULL OR date(m.effective_to)>=date(@date))
 ORDER BY m.effective_from DESC,m.id DESC
 LIMIT 1) AS organization_name,
CASE WHEN r.connection_id IS NULL THEN c.source_transport ELSE 'InternetRelay' END,
COALESCE(r.service_url,c.source_endpoint_url)
FROM integration_connections c
LEFT JOIN integration_connection_internet_relay r ON r.connection_id=c.id
WHERE c.connection_type='NorvaFen'
ORDER BY c.display_name,c.id;";
                // Only the calendar date is compared. NormalizeDate drops the time, so any time on
                // the accounting day selects the same mappings.
                command.Parameters.AddWithValue("@date", NormalizeDate(accountingDateLocal));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) result.Add(ReadConnection(reader));
                }
            }
            // The connection is closed by the using blocks before the list is returned, so callers
            // get plain row objects.
            return result;
        }

        /// <summary>
        /// Runs the local probe without touching the accounting database, so a path can be checked
        /// before Register is called. Register probes the path again on its own and does not reuse
        /// this result.
        /// </summary>
        public NorvafenDatabaseProbeResult ProbePath(string databasePath)
        {
            return _probe.Probe(databasePath);
        }

        /// <summary>
        /// Registers a new local-file source or refreshes the row that already matches it. The
        /// probe's DatabasePath, not the raw argument, is the value that gets matched, stored and
        /// written into the audit details.
        /// </summary>
        public NorvafenDatabaseRegistrationResult Register(
            string displayName,
            string databasePath,
            long organizationId,
            DateTime effectiveFromLocal,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // The returned normalized reason, not the raw argument, is what ends up in the audit
            // row.
            var normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            if (organizationId <= 0)
                throw new InvalidOperationException(
                    "Оберіть організацію для джерела NorvaFen.");
            // A null name is treated as empty, and surrounding whitespace is trimmed before the
            // length checks. For example, a name of 200 characters padded with spaces passes.
            var name = (displayName ?? string.Empty).Trim();
            if (name.Length == 0)
                throw new InvalidOperationException(
                    "Вкажіть назву підключення NorvaFen.");
            // The limit is counted in UTF-16 characters of the trimmed name, so 201 characters are
            // rejected.
            if (name.Length > 200)
                throw new InvalidOperationException(
                    "Назва підключення перевищує 200 символів.");

            // The probe runs before any accounting transaction is opened, so file access does not
            // hold a write transaction. A failed probe stops registration with the probe's own
            // message, or a generic one when it has none.
            var probe = _probe.Probe(databasePath);
            if (!probe.IsReady)
                throw new InvalidOperationException(
                    probe.Message ?? "База NorvaFen не пройшла перевірку.");
            // Installation GUIDs are stored as uppercase D-format text, 36 characters with
            // hyphens. FindExisting compares this text with a plain = in SQL, which is
            // case-sensitive for SQLite text, so the same formatting must be used wherever the
            // column is written.
            var installation = probe.SourceInstallationId.ToString("D")
                .ToUpperInvariant();

            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Checked inside the same transaction as the writes that follow, so the
                // organization check and the mapping commit or roll back together.
                DemandActiveOrganization(connection, tx, organizationId);
                // Looks up by probed path and by installation at once. More than one match throws
                // inside FindExisting, so at most one existing row reaches the branches below.
                var existing = FindExisting(
                    connection,
                    tx,
                    probe.DatabasePath,
                    installation);
                // These three values decide the audit action code and the returned result.
                long connectionId;
                bool inserted;
                bool reboundPath;

                // No clash: a new row is inserted, enabled, in state Ready, with its sync cursor
                // at 0.
                if (existing == null)
                {
                    connectionId = InsertConnection(
                        connection,
                        tx,
                        name,
                        probe,
                        utcNow);
                    inserted = true;
                    reboundPath = false;
                }
                else
                {
                    // An existing row for this path or installation must be a local file; a
                    // gateway registration of the same database is refused rather than converted.
                    // Rows whose transport column is NULL count as LocalFile, because FindExisting
                    // substitutes that value.
                    if (!string.Equals(
                            existing.SourceTransport,
                            "LocalFile",
                            StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "Ця сама база NorvaFen уже зареєстрована як " +
                            "віддалене джерело. Вимкніть його перед зміною " +
                            "способу підключення.");
                    // A row found by path but holding a different installation means another
                    // database now sits at that path, and registration stops. A row with no stored
                    // installation passes and receives the probed one in the update below.
                    if (!String.IsNullOrWhiteSpace(existing.SourceInstallationId) &&
                        !String.Equals(
                            existing.SourceInstallationId,
                            installation,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "За цим шляхом уже зареєстрована інша база NorvaFen. " +
                            "Заміна джерела без окремого рішення заборонена.");

                    // Reuses the existing id, so inbox entries and mappings tied to it stay
                    // attached.
                    connectionId = existing.ConnectionId;
                    inserted = false;
                    // The same installation found under another path is treated as a moved source,
                    // and reboundPath selects the REBIND audit code. Differences only in letter
                    // case do not count, which matches the lower() comparison in FindExisting.
                    reboundPath = !String.Equals(
                        existing.DatabasePath,
                        probe.DatabasePath,
                        StringComparison.OrdinalIgnoreCase);
                    // enable: true turns a disabled row back on. The display name, path, store id
                    // and probe figures are overwritten with the new values.
                    UpdateReadyConnection(
                        connection,
                        tx,
                        connectionId,
                        name,
                        probe,
                        enable: true,
                        utcNow: utcNow);
                }

                // Runs for both new and existing rows and is keyed by the probed store global id.
                // If the store is already bound to another organization it throws, and the
                // uncommitted transaction discards the connection insert or update as well.
                EnsureOrganizationMapping(
                    connection,
                    tx,
                    connectionId,
                    probe.StoreGlobalId,
                    organizationId,
                    effectiveFromLocal,
                    utcNow);

                // Action code: REGISTER for a new row, REBIND when the installation was found
                // under a different path, otherwise REFRESH. The details JSON is built by string
                // concatenation: free-text values go through Json, while the installation is
                // inserted as is because it is a formatted GUID.
                InsertAudit(
                    connection,
                    tx,
                    organizationId,
                    userId,
                    inserted
                        ? "NORVAFEN_DATABASE_REGISTER"
                        : reboundPath
                            ? "NORVAFEN_DATABASE_REBIND"
                            : "NORVAFEN_DATABASE_REFRESH",
                    "IntegrationConnection",
                    connectionId.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,
                    "{\"displayName\":\"" + Json(name) +
                    "\",\"databasePath\":\"" + Json(probe.DatabasePath) +
                    "\",\"sourceInstallationId\":\"" + installation +
                    "\",\"schemaVersion\":\"" + Json(probe.SchemaVersion) + "\"}",
                    utcNow);

                // Nothing is committed until the connection, mapping and audit row have all been
                // written. An exception before this point disposes the transaction uncommitted.
                tx.Commit();
                // Inserted and ReboundExistingSource are never both true, because reboundPath is
                // set only on the existing-row branch.
                return new NorvafenDatabaseRegistrationResult
                {
                    ConnectionId = connectionId,
                    Inserted = inserted,
                    ReboundExistingSource = reboundPath,
                    Probe = probe,
                };
            }
        }

        /// <summary>
        /// Probes a gateway without certificate pinning. It throws unless the gateway reports a
        /// ready database with a non-empty installation GUID.
        /// </summary>
        public NorvafenSourceGatewayProbeResponse ProbeRemote(
            string endpointUrl,
            string apiToken)
        {
            return DemandReadyRemoteProbe(_remote.Probe(endpointUrl, apiToken));
        }

        /// <summary>
        /// Same checks as ProbeRemote, but the client is given an expected certificate thumbprint.
        /// </summary>
        public NorvafenSourceGatewayProbeResponse ProbeRemotePinned(
            string endpointUrl,
            string apiToken,
            string expectedCertificateThumbprint)
        {
            return DemandReadyRemoteProbe(_remote.Probe(
                endpointUrl,
                apiToken,
                expectedCertificateThumbprint));
        }

        /// <summary>
        /// Turns a gateway response into either a usable result or an exception. The order of
        /// checks matters: a missing Probe is tested before its IsReady or Message are read, and
        /// the installation check runs only on a ready probe.
        /// </summary>
        private static NorvafenSourceGatewayProbeResponse DemandReadyRemoteProbe(
            NorvafenSourceGatewayProbeResponse result)
        {
            // When Probe exists, its own message is preferred, with a fixed text when it has none.
            // When Probe is missing, a separate message says the gateway returned no check result.
            if (result.Probe == null || !result.Probe.IsReady)
                throw new InvalidOperationException(
                    result.Probe != null
                        ? result.Probe.Message ?? "Віддалена база NorvaFen не готова."
                        : "Шлюз не повернув результат перевірки бази NorvaFen.");
            // A ready probe without an installation identity is still rejected, because
            // registration and refresh match rows by that identity.
            if (result.Probe.SourceInstallationId == Guid.Empty)
                throw new InvalidOperationException(
                    "Шлюз не повернув стабільну ідентичність бази NorvaFen.");
            return result;
        }

        public NorvafenRemoteRegistrationResult RegisterRemote(
            string displayName,
            string endpointUrl,
            string apiToken,
            long organizationId,
            DateTime effectiveFromLocal,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // Unverified remote registration: with no expected identity and no pin,
            // RegisterRemoteInternal skips the identity comparison and stores the token with
            // ProtectToken.
            return RegisterRemoteInternal(displayName,endpointUrl,apiToken,organizationId,
                effectiveFromLocal,reason,userId,utcNow,null,null,null,null);
        }

        /// <summary>
        /// Verified registration: the caller supplies the identity it saw earlier, and
        /// RegisterRemoteInternal refuses to register if the gateway now reports anything
        /// different.
        /// </summary>
        public NorvafenRemoteRegistrationResult RegisterRemoteVerified(
            string displayName,string endpointUrl,string apiToken,
            Guid expectedSourceInstallationId,string expectedStoreGlobalId,string expectedGatewayInstanceId,
            long organizationId,DateTime effectiveFromLocal,string reason,long? userId,DateTime utcNow)
        {
            // Checked up front so an incomplete identity is reported as such. Left to
            // RegisterRemoteInternal, a blank store or gateway id would fail SameGuid and be
            // reported as an identity change.
            if (expectedSourceInstallationId==Guid.Empty||
                String.IsNullOrWhiteSpace(expectedStoreGlobalId)||
                String.IsNullOrWhiteSpace(expectedGatewayInstanceId))
                throw new InvalidOperationException(
                    "Для підтвердженого підключення потрібна повна identity NorvaFen.");
            return RegisterRemoteInternal(displayName,endpointUrl,apiToken,organizationId,
                effectiveFromLocal,reason,userId,utcNow,expectedSourceInstallationId,
                expectedStoreGlobalId,expectedGatewayInstanceId,null);
        }

        /// <summary>
        /// Verified and pinned: the same identity rules as RegisterRemoteVerified, plus a
        /// certificate thumbprint that selects the pinned probe and ProtectCredentials.
        /// </summary>
        public NorvafenRemoteRegistrationResult RegisterRemoteVerifiedPinned(
            string displayName,string endpointUrl,string apiToken,
            string expectedCertificateThumbprint,
            Guid expectedSourceInstallationId,string expectedStoreGlobalId,string expectedGatewayInstanceId,
            long organizationId,DateTime effectiveFromLocal,string reason,long? userId,DateTime utcNow)
        {
            if (expectedSourceInstallationId==Guid.Empty||
                String.IsNullOrWhiteSpace(expectedStoreGlobalId)||
                String.IsNullOrWhiteSpace(expectedGatewayInstanceId))
                throw new InvalidOperationException(
                    "Для підтвердженого підключення потрібна повна identity NorvaFen.");
            // The thumbprint is normalized once here, so the same value goes to the pinned probe
            // and is stored with the credentials.
            var pin=NorvafenRemoteGatewayClient.NormalizeCertificateThumbprint(
                expectedCertificateThumbprint);
            return RegisterRemoteInternal(displayName,endpointUrl,apiToken,organizationId,
                effectiveFromLocal,reason,userId,utcNow,expectedSourceInstallationId,
                expectedStoreGlobalId,expectedGatewayInstanceId,pin);
        }

        /// <summary>
        /// Relay probing is gated by a compile-time feature flag; when the flag is off, this throws
        /// before any grant data is read. Otherwise grant info is obtained through Verify, and
        /// RelayProbe validates it.
        /// </summary>
        public NorvafenDatabaseProbeResult ProbeInternetRelay(string grantId)
        {
            if (!NorvafenAccountingInternetRelayFeature.CompiledEnabled)
                throw new InvalidOperationException(
                    "Internet relay ще проходить перевірку й не активований у цій збірці.");
            return RelayProbe(new NorvafenAccountingInternetPairingClient().Verify(grantId));
        }

        /// <summary>
        /// Registers or refreshes an Internet relay source from a stored pairing grant. Unlike
        /// ProbeInternetRelay, it reads the grant with LoadLocal and also demands RelayReady before
        /// building the probe result.
        /// </summary>
        public NorvafenRemoteRegistrationResult RegisterInternetRelay(
            string displayName,string grantId,long organizationId,DateTime effectiveFromLocal,
            string reason,long? userId,DateTime utcNow)
        {
            // The same compile-time gate as ProbeInternetRelay, checked before the reason and name
            // are validated.
            if (!NorvafenAccountingInternetRelayFeature.CompiledEnabled)
                throw new InvalidOperationException(
                    "Internet relay ще проходить перевірку й не активований у цій збірці.");
            var normalizedReason=AccountingConfigurationChangePolicy.DemandReason(reason);
            if (organizationId<=0)
                throw new InvalidOperationException("Оберіть організацію для джерела NorvaFen.");
            var name=(displayName??String.Empty).Trim();
            // A single combined check: after trimming, the name must be 1 to 200 characters long.
            if (name.Length==0||name.Length>200)
                throw new InvalidOperationException("Назва підключення має містити від 1 до 200 символів.");
            var pairing=new NorvafenAccountingInternetPairingClient().LoadLocal(grantId);
            // RelayProbe would report a not-ready grant as Unavailable; here that case is refused
            // before any probe result is built.
            if (!pairing.RelayReady)
                throw new InvalidOperationException("Сервер ще не підтвердив готовність зашифрованого Internet relay.");
            var probe=RelayProbe(pairing);
            // Same uppercase D formatting as the other registration paths, so the installation
            // lookup below compares like with like.
            var installation=probe.SourceInstallationId.ToString("D").ToUpperInvariant();
            // Endpoint stored on the connection row: the service URL with trailing slashes
            // removed, then the accounting gateways path, then the escaped gateway instance id and
            // a final slash. A trailing slash on ServiceUrl therefore does not produce a doubled
            // slash. The relay row below keeps the unmodified ServiceUrl.
            var servicePath=pairing.ServiceUrl.TrimEnd('/')+
                "/api/v1/accounting/gateways/"+Uri.EscapeDataString(pairing.GatewayInstanceId)+"/";
            using (var connection=_connections.Open())
            using (var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                DemandActiveOrganization(connection,tx,organizationId);
                // These stay null when no row exists for this installation, which selects the
                // insert branch.
                long? connectionId=null;
                string transport=null;
                string existingGrant=null;
                using (var command=connection.CreateCommand())
                {
                    command.Transaction=tx;
                    // Looks up by installation only. LIMIT 2 is enough to detect a duplicate, and
                    // the loop keeps the last row read, which is used only when the count check
                    // does not throw.
                    command.CommandText=@"SELECT c.id,c.source_transport,r.grant_id
FROM integration_connections c
LEFT JOIN integration_connection_internet_relay r ON r.connection_id=c.id
WHERE c.connection_type='NorvaFen' AND c.source_installation_id=@installation
LIMIT 2;";
                    command.Parameters.AddWithValue("@installation",installation);
                    using (var reader=command.ExecuteReader())
                    {
                        int count=0;
                        while(reader.Read())
                        {
                            count++;
                            connectionId=reader.GetInt64(0);
                            transport=reader.GetString(1);
                            existingGrant=reader.IsDBNull(2)?null:reader.GetString(2);
                        }
                        // Two rows for one installation mean the registry is inconsistent, and
                        // nothing is written.
                        if (count>1) throw new InvalidOperationException(
                            "Виявлено конфлікт реєстру джерел NorvaFen для цієї identity.");
                    }
                }
                // An existing row for this store is accepted only if it is already a relay
                // connection: it must have a relay grant and the RemoteGateway transport that
                // relay rows are stored with. A local-file row, or a gateway row without a grant,
                // is refused.
                if (connectionId.HasValue&&(String.IsNullOrWhiteSpace(existingGrant)||!String.Equals(transport,"RemoteGateway",StringComparison.Ordinal)))
                    throw new InvalidOperationException(
                        "Цей магазин уже зареєстрований іншим способом. Зміна транспорту без окремого підтвердження заборонена.");
                // The existing relay must use the same grant, compared ignoring case; moving a
                // store to another grant is refused.
                if (connectionId.HasValue&&!String.Equals(existingGrant,pairing.GrantId,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "Цей магазин уже прив’язаний до іншого Internet relay grant.");
                // At this point either no row exists, or exactly one relay row with the same grant
                // exists.
                var inserted=!connectionId.HasValue;
                long id;
                if (inserted)
                {
                    using (var insert=connection.CreateCommand())
                    {
                        insert.Transaction=tx;
                        // A relay connection is inserted with no database path, no table count,
                        // outbox maximum and cursor at 0, schema Relay-v1, the RemoteGateway
                        // transport, the computed service path as its endpoint, and no stored API
                        // token.
                        insert.CommandText=@"INSERT INTO integration_connections(
stable_uid,connection_type,display_name,source_installation_id,is_enabled,
source_database_path,source_store_global_id,source_schema_version,
source_table_count,source_outbox_max_id,sync_cursor_outbox_id,
last_probe_at_utc,last_probe_state,last_probe_message,
created_at_utc,updated_at_utc,source_transport,source_endpoint_url,
source_api_token_protected)
VALUES(@uid,'NorvaFen',@name,@installation,1,NULL,@store,'Relay-v1',
NULL,0,0,@now,'Ready',@message,@now,@now,'RemoteGateway',@endpoint,NULL);
SELECT last_insert_rowid();";
                        // stable_uid is a fresh uppercase GUID, independent of the source
                        // installation id.
                        insert.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());
                        insert.Parameters.AddWithValue("@name",name);
                        insert.Parameters.AddWithValue("@installation",installation);
                        insert.Parameters.AddWithValue("@store",probe.StoreGlobalId);
                        insert.Parameters.AddWithValue("@message",probe.Message);
                        insert.Parameters.AddWithValue("@now",Utc(utcNow));
                        insert.Parameters.AddWithValue("@endpoint",servicePath);
                        // The INSERT and SELECT last_insert_rowid() run as one command, so the
                        // scalar is the id of the row just inserted on this connection.
                        id=Convert.ToInt64(insert.ExecuteScalar(),CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // The existing id is kept, so earlier inbox rows and mappings stay attached to
                    // the refreshed connection.
                    id=connectionId.Value;
                    using (var update=connection.CreateCommand())
                    {
                        update.Transaction=tx;
                        // Refreshing an existing relay connection re-enables it and clears any
                        // stored API token. sync_cursor_outbox_id, source_table_count and
                        // source_outbox_max_id are not in the SET list and keep their values.
                        update.CommandText=@"UPDATE integration_connections
SET display_name=@name,is_enabled=1,source_store_global_id=@store,
    source_schema_version='Relay-v1',last_probe_at_utc=@now,
    last_probe_state='Ready',last_probe_message=@message,updated_at_utc=@now,
    source_endpoint_url=@endpoint,source_api_token_protected=NULL
WHERE id=@id AND connection_type='NorvaFen';";
                        update.Parameters.AddWithValue("@name",name);
                        update.Parameters.AddWithValue("@store",probe.StoreGlobalId);
                        update.Parameters.AddWithValue("@now",Utc(utcNow));
                        update.Parameters.AddWithValue("@message",probe.Message);
                        update.Parameters.AddWithValue("@endpoint",servicePath);
                        update.Parameters.AddWithValue("@id",id);
                        // Exactly one row must change. Zero means the row is gone or is not
                        // NorvaFen, and throwing abandons the transaction.
                        if (update.ExecuteNonQuery()!=1) throw new InvalidOperationException(
                            "Не вдалося оновити Internet relay підключення.");
                    }
                }
                using (var relay=connection.CreateCommand())
                {
                    relay.Transaction=tx;
                    // Upsert keyed on connection_id, so ON CONFLICT(connection_id) needs a unique
                    // constraint on that column. A new connection gets its relay row; an existing
                    // one has every relay field replaced by the current grant's values, while
                    // created_at_utc keeps its first value.
                    relay.CommandText=@"INSERT INTO integration_connection_internet_relay(
connection_id,grant_id,service_url,source_installation_id,store_global_id,
gateway_instance_id,client_key_thumbprint,created_at_utc,updated_at_utc)
VALUES(@connection,@grant,@service,@source,@store,@gateway,@thumbprint,@now,@now)
ON CONFLICT(connection_id) DO UPDATE SET
grant_id=excluded.grant_id,service_url=excluded.service_url,
source_installation_id=excluded.source_installation_id,
store_global_id=excluded.store_global_id,gateway_instance_id=excluded.gateway_instance_id,
client_key_thumbprint=excluded.client_key_thumbprint,updated_at_utc=excluded.updated_at_utc;";
                    relay.Parameters.AddWithValue("@connection",id);
                    relay.Parameters.AddWithValue("@grant",pairing.GrantId);
                    // The relay row stores the base service URL, and List and ProbeAndRefresh
                    // prefer it over the connection's source_endpoint_url through COALESCE.
                    relay.Parameters.AddWithValue("@service",pairing.ServiceUrl);
                    relay.Parameters.AddWithValue("@source",installation);
                    relay.Parameters.AddWithValue("@store",probe.StoreGlobalId);
                    relay.Parameters.AddWithValue("@gateway",pairing.GatewayInstanceId);
                    relay.Parameters.AddWithValue("@thumbprint",pairing.ClientKeyThumbprint);
                    relay.Parameters.AddWithValue("@now",Utc(utcNow));
                    relay.ExecuteNonQuery();
                }
                // Same mapping rules as the other registration paths, keyed by the store GUID that
                // RelayProbe returns in uppercase D format.
                EnsureOrganizationMapping(connection,tx,id,probe.StoreGlobalId,organizationId,effectiveFromLocal,utcNow);
                // There is no REBIND code here because relays are matched by installation only.
                // The details carry the gateway instance id instead of a path.
                InsertAudit(connection,tx,organizationId,userId,
                    inserted?"NORVAFEN_INTERNET_RELAY_REGISTER":"NORVAFEN_INTERNET_RELAY_REFRESH",
                    "IntegrationConnection",id.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,"{\"displayName\":\""+Json(name)+
                    "\",\"sourceInstallationId\":\""+installation+
                    "\",\"gatewayInstanceId\":\""+Json(pairing.GatewayInstanceId)+"\"}",utcNow);
                // The connection row, relay row, mapping and audit row commit together, or none of
                // them commit.
                tx.Commit();
                return new NorvafenRemoteRegistrationResult{ConnectionId=id,Inserted=inserted,Probe=probe};
            }
        }

        /// <summary>
        /// Converts pairing grant info into the probe-result shape the rest of the class uses. It
        /// needs three parseable, non-empty GUIDs and protocol version "1"; any failure, including
        /// a null grant, throws.
        /// </summary>
        private static NorvafenDatabaseProbeResult RelayProbe(
            NorvafenAccountingInternetGrantInfo pairing)
        {
            // Each id is parsed with Guid.TryParse, so hyphenated, braced or other standard GUID
            // spellings are accepted.
            Guid installation,store,gateway;
            if (pairing==null||
                !Guid.TryParse(pairing.SourceInstallationId,out installation)||
                installation==Guid.Empty||
                !Guid.TryParse(pairing.StoreGlobalId,out store)||
                store==Guid.Empty||
                !Guid.TryParse(pairing.GatewayInstanceId,out gateway)||
                gateway==Guid.Empty||
                !String.Equals(pairing.ProtocolVersion,"1",StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Internet relay має неповну identity NorvaFen.");
            // State is Ready only when the grant says RelayReady. DatabasePath, table count and
            // outbox maximum are left unset, and the store id is reformatted to uppercase D text
            // so differently cased grant values give the same mapping key.
            return new NorvafenDatabaseProbeResult
            {
                State=pairing.RelayReady?"Ready":"Unavailable",
                Message=pairing.RelayReady?
                    "Захищений Internet relay готовий; payload розшифровується лише на цьому ПК.":
                    "Internet relay ще не готовий.",
                SourceInstallationId=installation,
                StoreGlobalId=store.ToString("D").ToUpperInvariant(),
                SchemaVersion="Relay-v1",
                StoreName=pairing.StoreName
            };
        }

        /// <summary>
        /// Shared body of the three remote registration entry points. The nullable arguments decide
        /// the variant: a non-blank thumbprint selects the pinned probe and ProtectCredentials, and
        /// an expected installation turns on the identity comparison. The probe and token
        /// protection both run before the transaction is opened.
        /// </summary>
        private NorvafenRemoteRegistrationResult RegisterRemoteInternal(
            string displayName,
            string endpointUrl,
            string apiToken,
            long organizationId,
            DateTime effectiveFromLocal,
            string reason,
            long? userId,
            DateTime utcNow,
            Guid? expectedSourceInstallationId,
            string expectedStoreGlobalId,
            string expectedGatewayInstanceId,
            string expectedCertificateThumbprint)
        {
            // Same validation order as Register: reason, organization id, then name. It happens
            // before any network call.
            var normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            if (organizationId <= 0)
                throw new InvalidOperationException(
                    "Оберіть організацію для джерела NorvaFen.");
            var name = (displayName ?? string.Empty).Trim();
            if (name.Length == 0 || name.Length > 200)
                throw new InvalidOperationException(
                    "Назва підключення має містити від 1 до 200 символів.");
            // The endpoint is normalized once, and that text is used for the probe, the duplicate
            // lookup, the stored row and the audit details.
            var normalizedEndpoint =
                NorvafenRemoteGatewayClient.NormalizeEndpoint(endpointUrl);
            // Both probe paths pass through DemandReadyRemoteProbe, so an unready gateway throws
            // here, before anything is written.
            var remoteProbe=String.IsNullOrWhiteSpace(expectedCertificateThumbprint)
                ? ProbeRemote(normalizedEndpoint, apiToken)
                : ProbeRemotePinned(
                    normalizedEndpoint,
                    apiToken,
                    expectedCertificateThumbprint);
            var probe = remoteProbe.Probe;
            // Only for verified registrations. The installation GUID, store id and gateway
            // instance id from this probe must all match what was confirmed earlier. SameGuid
            // compares parsed GUIDs, so case or format differences pass, but an unparsable value
            // fails.
            if (expectedSourceInstallationId.HasValue&&
                (probe.SourceInstallationId!=expectedSourceInstallationId.Value||
                 !SameGuid(probe.StoreGlobalId,expectedStoreGlobalId)||
                 !SameGuid(remoteProbe.GatewayInstanceId,expectedGatewayInstanceId)))
                throw new InvalidOperationException(
                    "Identity шлюзу змінилася після підтвердження. "+
                    "Реєстрацію заблоковано; повторно знайдіть і перевірте магазин.");
            // Uppercase D text, the same form as stored by the other registration paths.
            var installation = probe.SourceInstallationId
                .ToString("D")
                .ToUpperInvariant();
            // The token is protected before the transaction starts. With a pin, the thumbprint is
            // stored together with the token, and ProbeAndRefresh later reads it back through
            // UnprotectCredentials to choose the pinned probe.
            var protectedToken=String.IsNullOrWhiteSpace(expectedCertificateThumbprint)
                ? NorvafenRemoteGatewayClient.ProtectToken(apiToken)
                : NorvafenRemoteGatewayClient.ProtectCredentials(
                    apiToken,
                    expectedCertificateThumbprint);

            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                DemandActiveOrganization(connection, tx, organizationId);

                // These stay null when nothing matches, which selects the insert branch.
                long? existingId = null;
                string existingTransport = null;
                string existingInstallation = null;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Matches by endpoint ignoring case, or by installation. There is no LIMIT, so
                    // every matching row is counted and any duplicate is caught. A local-file row
                    // has no endpoint but can still match by installation.
                    command.CommandText =
                        @"SELECT id,source_transport,source_installation_id
FROM integration_connections
WHERE connection_type='NorvaFen'
  AND ((source_endpoint_url IS NOT NULL AND lower(source_endpoint_url)=lower(@endpoint))
       OR source_installation_id=@installation)
ORDER BY id;";
                    command.Parameters.AddWithValue("@endpoint", normalizedEndpoint);
                    command.Parameters.AddWithValue("@installation", installation);
                    using (var reader = command.ExecuteReader())
                    {
                        int count = 0;
                        while (reader.Read())
                        {
                            count++;
                            existingId = reader.GetInt64(0);
                            existingTransport = reader.GetString(1);
                            // A NULL installation is kept as null so the installation check below
                            // lets such a row pass.
                            existingInstallation = reader.IsDBNull(2)
                                ? null
                                : reader.GetString(2);
                        }
                        // Two or more rows, for example one matching the endpoint and another
                        // matching the installation, are refused without writing anything.
                        if (count > 1)
                            throw new InvalidOperationException(
                                "Виявлено конфлікт реєстру віддалених джерел NorvaFen.");
                    }
                }

                // Any existing match must already be a gateway row; a local-file registration of
                // the same database is refused.
                if (existingId.HasValue
                    && !string.Equals(
                        existingTransport,
                        "RemoteGateway",
                        StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Ця сама база NorvaFen уже зареєстрована як локальне " +
                        "джерело. Вимкніть його перед зміною способу підключення.");
                // A row found by endpoint but holding another installation means a different
                // database now answers at that address. Reusing the row would carry over its sync
                // cursor, so registration is refused. A row with no stored installation passes.
                if (existingId.HasValue
                    && !String.IsNullOrWhiteSpace(existingInstallation)
                    && !string.Equals(
                        existingInstallation,
                        installation,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "За цією адресою вже зареєстрована інша база NorvaFen. " +
                        "Автоматичну заміну джерела зі збереженням старого " +
                        "курсора заблоковано.");

                var inserted = !existingId.HasValue;
                long connectionId;
                if (inserted)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Gateway rows store no database path. The probe's schema, table count and
                        // outbox maximum are recorded, the cursor starts at 0, and the protected
                        // token is stored with the row.
                        command.CommandText =
                            @"INSERT INTO integration_connections(
stable_uid,connection_type,display_name,source_installation_id,is_enabled,
source_database_path,source_store_global_id,source_schema_version,
source_table_count,source_outbox_max_id,sync_cursor_outbox_id,
last_probe_at_utc,last_probe_state,last_probe_message,
created_at_utc,updated_at_utc,source_transport,source_endpoint_url,
source_api_token_protected)
VALUES(@uid,'NorvaFen',@name,@installation,1,NULL,@store,@schema,@tables,@outbox,0,
@now,'Ready',@message,@now,@now,'RemoteGateway',@endpoint,@token);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue(
                            "@uid",
                            Guid.NewGuid().ToString("D").ToUpperInvariant());
                        command.Parameters.AddWithValue("@name", name);
                        command.Parameters.AddWithValue("@installation", installation);
                        command.Parameters.AddWithValue("@store", probe.StoreGlobalId);
                        command.Parameters.AddWithValue("@schema", probe.SchemaVersion);
                        command.Parameters.AddWithValue("@tables", probe.TableCount);
                        command.Parameters.AddWithValue("@outbox", probe.OutboxMaxId);
                        // Db maps a null probe message to SQL NULL.
                        command.Parameters.AddWithValue("@message", Db(probe.Message));
                        command.Parameters.AddWithValue("@now", Utc(utcNow));
                        command.Parameters.AddWithValue("@endpoint", normalizedEndpoint);
                        command.Parameters.AddWithValue("@token", protectedToken);
                        // The INSERT and SELECT last_insert_rowid() run as one command, so the
                        // scalar is the new row's id.
                        connectionId = Convert.ToInt64(
                            command.ExecuteScalar(),
                            CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    connectionId = existingId.Value;
                    // Refreshing rewrites the endpoint, token and probe fields, clears any
                    // database path and re-enables the row. The sync cursor is not part of that
                    // update.
                    UpdateRemoteReadyConnection(
                        connection,
                        tx,
                        connectionId,
                        name,
                        normalizedEndpoint,
                        protectedToken,
                        probe,
                        enable: true,
                        utcNow: utcNow);
                }

                // Runs after the connection row exists in this transaction, so a new connection id
                // is valid for the mapping insert.
                EnsureOrganizationMapping(
                    connection,
                    tx,
                    connectionId,
                    probe.StoreGlobalId,
                    organizationId,
                    effectiveFromLocal,
                    utcNow);
                // REGISTER for a new row, otherwise REFRESH. The details record the normalized
                // endpoint, never the token.
                InsertAudit(
                    connection,
                    tx,
                    organizationId,
                    userId,
                    inserted
                        ? "NORVAFEN_REMOTE_REGISTER"
                        : "NORVAFEN_REMOTE_REFRESH",
                    "IntegrationConnection",
                    connectionId.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,
                    "{\"displayName\":\"" + Json(name) +
                    "\",\"endpointUrl\":\"" + Json(normalizedEndpoint) +
                    "\",\"sourceInstallationId\":\"" + installation + "\"}",
                    utcNow);
                // Commit happens only after the connection, mapping and audit writes all succeed.
                tx.Commit();
                return new NorvafenRemoteRegistrationResult
                {
                    ConnectionId = connectionId,
                    Inserted = inserted,
                    Probe = probe,
                };
            }
        }

        /// <summary>
        /// Compares two strings as GUIDs, so different casing or formats of the same GUID are
        /// equal. Null, blank or unparsable input on either side gives false.
        /// </summary>
        private static bool SameGuid(string left,string right)
        {
            Guid a,b;
            return Guid.TryParse(left,out a)&&
                Guid.TryParse(right,out b)&&
                a==b;
        }

        /// <summary>
        /// Re-probes one stored connection and records the outcome without changing its name,
        /// enablement or sync cursor. Reading the row, probing and writing the result use two
        /// separate accounting connections, and the probe itself runs with no transaction open.
        /// </summary>
        public NorvafenDatabaseProbeResult ProbeAndRefresh(
            long connectionId,
            DateTime utcNow)
        {
            // Zero and negative ids are rejected before any database access.
            if (connectionId <= 0)
                throw new ArgumentOutOfRangeException(nameof(connectionId));
            string path;
            string expectedInstallation;
            string transport;
            string endpoint;
            string protectedCredential;
            string internetGrant;
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // The same CASE as List decides the transport: a relay row means InternetRelay,
                // otherwise the stored source_transport is used. For relays, the endpoint comes
                // from the relay row.
                command.CommandText =
                    @"SELECT c.source_database_path,c.source_installation_id,
CASE WHEN r.connection_id IS NULL THEN c.source_transport ELSE 'InternetRelay' END,
COALESCE(r.service_url,c.source_endpoint_url),c.source_api_token_protected,r.grant_id
FROM integration_connections c
LEFT JOIN integration_connection_internet_relay r ON r.connection_id=c.id
WHERE c.id=@id AND c.connection_type='NorvaFen'
LIMIT 1;";
                command.Parameters.AddWithValue("@id", connectionId);
                using (var reader = command.ExecuteReader())
                {
                    // An unknown id, or a row that is not NorvaFen, is reported as not found.
                    if (!reader.Read())
                        throw new InvalidOperationException(
                            "Підключення NorvaFen не знайдено.");
                    path = reader.IsDBNull(0) ? null : reader.GetString(0);
                    expectedInstallation = reader.IsDBNull(1)
                        ? null
                        : reader.GetString(1);
                    // transport is read without a NULL check, so this path expects
                    // source_transport to be set on the row.
                    transport=reader.GetString(2);
                    endpoint=reader.IsDBNull(3)?null:reader.GetString(3);
                    protectedCredential=reader.IsDBNull(4)?null:reader.GetString(4);
                    internetGrant=reader.IsDBNull(5)?null:reader.GetString(5);
                }
            }

            NorvafenDatabaseProbeResult probe;
            // Probe failures for relay and gateway sources are caught and turned into an
            // Unavailable result carrying the innermost exception's message, so an unreachable
            // source is still recorded. The local-file branch is not wrapped, so exceptions from
            // the file probe propagate.
            if (String.Equals(transport,"InternetRelay",StringComparison.Ordinal))
            {
                // When the relay feature is compiled out, ProbeInternetRelay throws and the
                // connection is recorded as Unavailable with that message.
                try{probe=ProbeInternetRelay(internetGrant);}
                catch(Exception ex)
                {probe=new NorvafenDatabaseProbeResult{State="Unavailable",Message=ex.GetBaseException().Message};}
            }
            else if (String.Equals(transport,"RemoteGateway",StringComparison.Ordinal))
            {
                try
                {
                    // The stored credential is unprotected on every refresh. A non-blank
                    // thumbprint inside it selects the pinned probe.
                    var credentials=NorvafenRemoteGatewayClient
                        .UnprotectCredentials(protectedCredential);
                    probe=String.IsNullOrWhiteSpace(credentials.CertificateThumbprint)
                        ? ProbeRemote(endpoint,credentials.ApiToken).Probe
                        : ProbeRemotePinned(
                            endpoint,
                            credentials.ApiToken,
                            credentials.CertificateThumbprint).Probe;
                }
                catch (Exception ex)
                {
                    probe=new NorvafenDatabaseProbeResult
                    {State="Unavailable",Message=ex.GetBaseException().Message};
                }
            }
            else
            {
                // Any other transport value, including LocalFile, probes the stored path.
                probe=_probe.Probe(path);
            }
            // A ready probe whose installation differs from the stored one is marked Ambiguous:
            // the source answered, but it is a different NorvaFen database. A row with no stored
            // installation skips this check. The comparison ignores case, so the stored uppercase
            // text matches the lowercase D format produced here.
            if (probe.IsReady &&
                !string.IsNullOrWhiteSpace(expectedInstallation) &&
                !string.Equals(
                    expectedInstallation,
                    probe.SourceInstallationId.ToString("D"),
                    StringComparison.OrdinalIgnoreCase))
            {
                probe.State = "Ambiguous";
                probe.Message =
                    "За збереженим шляхом тепер знаходиться інша база NorvaFen. " +
                    "Автоматичну заміну джерела заблоковано.";
            }

            // A second connection with its own transaction for the write; the read connection
            // above is already disposed.
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                if (probe.IsReady)
                {
                    // For a ready relay, only the store, schema and probe fields change. The
                    // endpoint and relay row stay as registered.
                    if (String.Equals(transport,"InternetRelay",StringComparison.Ordinal))
                    {
                        using (var command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            command.CommandText=@"UPDATE integration_connections
SET source_store_global_id=@store,source_schema_version=@schema,
    last_probe_at_utc=@now,last_probe_state='Ready',last_probe_message=@message,
    updated_at_utc=@now
WHERE id=@id AND connection_type='NorvaFen';";
                            command.Parameters.AddWithValue("@store",probe.StoreGlobalId);
                            command.Parameters.AddWithValue("@schema",Db(probe.SchemaVersion));
                            command.Parameters.AddWithValue("@now",Utc(utcNow));
                            command.Parameters.AddWithValue("@message",Db(probe.Message));
                            command.Parameters.AddWithValue("@id",connectionId);
                            if (command.ExecuteNonQuery()!=1)
                                throw new InvalidOperationException(
                                    "Не вдалося оновити стан Internet relay підключення.");
                        }
                    }
                    else if (String.Equals(
                        transport,
                        "RemoteGateway",
                        StringComparison.Ordinal))
                    {
                        // enable: false keeps a disabled row disabled. The stored endpoint and
                        // protected credential are written back unchanged together with the new
                        // probe figures.
                        UpdateRemoteReadyConnection(
                            connection,
                            tx,
                            connectionId,
                            displayName:null,
                            endpoint,
                            protectedCredential,
                            probe,
                            enable:false,
                            utcNow:utcNow);
                    }
                    else UpdateReadyConnection(
                        connection,
                        tx,
                        connectionId,
                        displayName: null,
                        probe: probe,
                        enable: false,
                        utcNow: utcNow);
                }
                else
                {
                    // Not ready: only the probe time, state and message are updated, so the last
                    // good source figures and the cursor are kept. A null state is stored as
                    // Invalid.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            @"UPDATE integration_connections
SET last_probe_at_utc=@now,
    last_probe_state=@state,
    last_probe_message=@message,
    updated_at_utc=@now
WHERE id=@id AND connection_type='NorvaFen';";
                        command.Parameters.AddWithValue("@now", Utc(utcNow));
                        command.Parameters.AddWithValue(
                            "@state",
                            probe.State ?? "Invalid");
                        command.Parameters.AddWithValue(
                            "@message",
                            Db(probe.Message));
                        command.Parameters.AddWithValue("@id", connectionId);
                        // Exactly one row must change; otherwise the transaction is left
                        // uncommitted.
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException(
                                "Не вдалося оновити стан підключення NorvaFen.");
                    }
                }
                // The probe result is returned after the commit, including any Ambiguous or
                // Unavailable state set above.
                tx.Commit();
            }
            return probe;
        }

        /// <summary>
        /// Switches a NorvaFen connection on or off. A mandatory reason and an audit row are
        /// written in the same transaction.
        /// </summary>
        public void SetEnabled(
            long connectionId,
            bool enabled,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // The reason is validated before any connection is opened.
            var normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText =
                        @"UPDATE integration_connections
SET is_enabled=@enabled,updated_at_utc=@now
WHERE id=@id AND connection_type='NorvaFen';";
                    command.Parameters.AddWithValue("@enabled", enabled ? 1 : 0);
                    command.Parameters.AddWithValue("@now", Utc(utcNow));
                    command.Parameters.AddWithValue("@id", connectionId);
                    // Exactly one row must change. An unknown id or a non-NorvaFen row is reported
                    // as not found.
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(
                            "Підключення NorvaFen не знайдено.");
                }
                // The audit row is written with a NULL organization id, and its details record
                // only the new flag as a JSON boolean.
                InsertAudit(
                    connection,
                    tx,
                    null,
                    userId,
                    enabled ? "NORVAFEN_DATABASE_ENABLE" : "NORVAFEN_DATABASE_DISABLE",
                    "IntegrationConnection",
                    connectionId.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,
                    "{\"enabled\":" + (enabled ? "true" : "false") + "}",
                    utcNow);
                // The flag change and its audit row commit together.
                tx.Commit();
            }
        }

        /// <summary>
        /// Counts documents in a local source database for display. It refuses disabled
        /// connections, remote ones and any whose last probe state is not Ready, then opens the
        /// stored path with OpenReadOnly and runs one scalar query per category.
        /// </summary>
        public NorvafenDatabaseSourceSummary Summarize(long connectionId)
        {
            // GetConnection reads the row without inbox counts or organization, which this method
            // does not use.
            var connection = GetConnection(connectionId);
            if (!connection.IsEnabled)
                throw new InvalidOperationException(
                    "Підключення NorvaFen вимкнено.");
            if (connection.IsRemote)
                throw new InvalidOperationException(
                    "Для віддаленого джерела використовуйте «Перевірити» та " +
                    "пакетний імпорт. Повне зведення локальних таблиць через " +
                    "шлюз навмисно не публікується.");
            // The state is compared as exact text, so only a stored Ready passes.
            if (!string.Equals(connection.ProbeState, "Ready", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Спочатку перевірте підключення NorvaFen.");

            // The source connection is disposed when the using block ends, after all counts and
            // warnings are built.
            using (var source = NorvafenDatabaseProbeService.OpenReadOnly(connection.DatabasePath))
            {
                // Each figure is a separate query against the source database. OutboxMaxId uses
                // COALESCE, so an empty sync_outbox gives 0.
                var summary = new NorvafenDatabaseSourceSummary
                {
                    ConnectionId = connectionId,
                    DisplayName = connection.DisplayName,
                    DatabasePath = connection.DatabasePath,
                    PostedSales = Count(
                        source,
                        "SELECT COUNT(*) FROM sales WHERE status='Posted';"),
                    PostedReturns = Count(
                        source,
                        "SELECT COUNT(*) FROM sale_returns WHERE status='Posted';"),
                    PostedPurchaseSessions = Count(
                        source,
                        "SELECT COUNT(*) FROM purchase_sessions WHERE status='Posted';"),
                    SupplierPayments = Count(
                        source,
                        "SELECT COUNT(*) FROM supplier_payments;"),
                    CustomerDebtPayments = Count(
                        source,
                        @"SELECT COUNT(*)
FROM customer_debt_transactions
WHERE transaction_type IN ('DebtPayment','Payment');"),
                    ManualCashMovements = Count(
                        source,
                        @"SELECT COUNT(*)
FROM cash_movements
WHERE movement_type IN ('CashIn','CashOut','Correction');"),
                    OutboxMaxId = Count(
                        source,
                        "SELECT COALESCE(MAX(id),0) FROM sync_outbox;"),
                };

                // Supplier payments marked LegacyPaid are counted separately. For example, 12 such
                // rows add a warning that starts with 12.
                var legacyPurchaseCount = Count(
                    source,
                    @"SELECT COUNT(*)
FROM supplier_payments
WHERE payment_method='LegacyPaid';");
                if (legacyPurchaseCount > 0)
                    summary.Warnings.Add(
                        legacyPurchaseCount.ToString(CultureInfo.InvariantCulture) +
                        " історичних оплат постачальникам мають метод LegacyPaid " +
                        "і потребуватимуть окремої класифікації.");
                // PendingOutboxCount comes from the row read by GetConnection. Above 100000 a
                // warning asks for batched import; the summary is still returned.
                if (connection.PendingOutboxCount > 100000)
                    summary.Warnings.Add(
                        "Початковий журнал синхронізації дуже великий. Імпорт " +
                        "потрібно виконувати пакетами з контрольованим курсором.");
                return summary;
            }
        }

        /// <summary>
        /// Reads one NorvaFen row in the column layout ReadConnection expects. The inbox counts are
        /// selected as 0 and the organization id and name as NULL; these placeholders keep
        /// transport and endpoint at indexes 25 and 26.
        /// </summary>
        private NorvafenDatabaseConnectionRow GetConnection(long connectionId)
        {
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // This reads source_transport and source_endpoint_url directly without the relay
                // join, so a relay connection shows its stored RemoteGateway transport here.
                command.CommandText =
                    @"SELECT
c.id,c.stable_uid,c.display_name,c.source_installation_id,
c.source_database_path,c.source_store_global_id,c.source_schema_version,
c.source_table_count,c.source_outbox_max_id,c.sync_cursor_outbox_id,
c.is_enabled,c.last_probe_state,c.last_probe_message,
c.last_probe_at_utc,c.last_sync_at_utc,c.last_success_at_utc,
c.last_sync_state,c.last_sync_message,c.last_sync_read_count,
c.last_sync_received_count,c.last_sync_skipped_count,
0,0,
NULL,NULL,
c.source_transport,c.source_endpoint_url
FROM integration_connections c
WHERE c.id=@id AND c.connection_type='NorvaFen'
LIMIT 1;";
                command.Parameters.AddWithValue("@id", connectionId);
                using (var reader = command.ExecuteReader())
                {
                    // A missing row throws rather than returning null, so Summarize can use the
                    // result directly.
                    if (!reader.Read())
                        throw new InvalidOperationException(
                            "Підключення NorvaFen не знайдено.");
                    return ReadConnection(reader);
                }
            }
        }

        /// <summary>
        /// Finds rows that clash with a local registration: same path ignoring case, or same
        /// installation text. It returns null for no match and the row for one match. Two or more
        /// matches throw, for example when the path and the installation belong to different
        /// connections.
        /// </summary>
        private static ExistingConnection FindExisting(
            SqliteConnection connection,
            SqliteTransaction tx,
            string databasePath,
            string installation)
        {
            var rows = new List<ExistingConnection>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The IS NOT NULL guards keep gateway and relay rows with a NULL path from
                // matching by path, though they can still match by installation.
                command.CommandText =
                    @"SELECT id,source_database_path,source_installation_id,source_transport
FROM integration_connections
WHERE connection_type='NorvaFen'
  AND ((source_database_path IS NOT NULL AND lower(source_database_path)=lower(@path))
       OR (source_installation_id IS NOT NULL AND source_installation_id=@installation))
ORDER BY id;";
                command.Parameters.AddWithValue("@path", databasePath);
                command.Parameters.AddWithValue("@installation", installation);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL source_transport is read as LocalFile, the same default that
                        // ReadConnection applies.
                        rows.Add(new ExistingConnection
                        {
                            ConnectionId = reader.GetInt64(0),
                            DatabasePath = reader.IsDBNull(1)
                                ? null
                                : reader.GetString(1),
                            SourceInstallationId = reader.IsDBNull(2)
                                ? null
                                : reader.GetString(2),
                            SourceTransport = reader.IsDBNull(3)
                                ? "LocalFile"
                                : reader.GetString(3),
                        });
                    }
                }
            }
            // Two or more matches are refused before any write, so the caller never has to choose
            // between rows.
            if (rows.Count > 1)
                throw new InvalidOperationException(
                    "Виявлено конфлікт реєстру джерел NorvaFen: шлях та ідентичність " +
                    "належать різним підключенням.");
            return rows.Count == 0 ? null : rows[0];
        }

        /// <summary>
        /// Inserts a new local-file row from a successful probe and returns its id.
        /// source_transport and the endpoint columns are not written, so the row gets whatever the
        /// schema supplies; FindExisting and ReadConnection read NULL as LocalFile. The cursor
        /// starts at 0 while source_outbox_max_id records the probed maximum, so the whole source
        /// outbox lies ahead of the cursor.
        /// </summary>
        private static long InsertConnection(
            SqliteConnection connection,
            SqliteTransaction tx,
            string displayName,
            NorvafenDatabaseProbeResult probe,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"INSERT INTO integration_connections(
stable_uid,connection_type,display_name,source_installation_id,is_enabled,
source_database_path,source_store_global_id,source_schema_version,
source_table_count,source_outbox_max_id,sync_cursor_outbox_id,
last_probe_at_utc,last_probe_state,last_probe_message,
created_at_utc,updated_at_utc)
VALUES(
@uid,'NorvaFen',@name,@installation,1,
@path,@store,@schema,@tables,@outbox,0,
@now,'Ready',@message,@now,@now);
SELECT last_insert_rowid();";
                // stable_uid is a fresh uppercase GUID, unrelated to the source installation id.
                command.Parameters.AddWithValue(
                    "@uid",
                    Guid.NewGuid().ToString("D").ToUpperInvariant());
                command.Parameters.AddWithValue("@name", displayName);
                command.Parameters.AddWithValue(
                    "@installation",
                    probe.SourceInstallationId.ToString("D").ToUpperInvariant());
                command.Parameters.AddWithValue("@path", probe.DatabasePath);
                command.Parameters.AddWithValue("@store", probe.StoreGlobalId);
                command.Parameters.AddWithValue("@schema", probe.SchemaVersion);
                command.Parameters.AddWithValue("@tables", probe.TableCount);
                command.Parameters.AddWithValue("@outbox", probe.OutboxMaxId);
                command.Parameters.AddWithValue("@message", Db(probe.Message));
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                // The INSERT and SELECT last_insert_rowid() run as one command, so the scalar is
                // this insert's rowid.
                return Convert.ToInt64(
                    command.ExecuteScalar(),
                    CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Writes a successful local probe onto an existing row. A null displayName keeps the
        /// stored name through COALESCE. enable: true forces is_enabled to 1, while false leaves it
        /// as it is. The sync cursor is outside the SET list, so these updates leave import
        /// progress alone.
        /// </summary>
        private static void UpdateReadyConnection(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId,
            string displayName,
            NorvafenDatabaseProbeResult probe,
            bool enable,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"UPDATE integration_connections
SET display_name=COALESCE(@name,display_name),
    source_installation_id=@installation,
    source_database_path=@path,
    source_store_global_id=@store,
    source_schema_version=@schema,
    source_table_count=@tables,
    source_outbox_max_id=@outbox,
    is_enabled=CASE WHEN @enable=1 THEN 1 ELSE is_enabled END,
    last_probe_at_utc=@now,
    last_probe_state='Ready',
    last_probe_message=@message,
    updated_at_utc=@now
WHERE id=@id AND connection_type='NorvaFen';";
                // Db turns a null name into SQL NULL, which is what lets COALESCE keep the current
                // name.
                command.Parameters.AddWithValue("@name", Db(displayName));
                command.Parameters.AddWithValue(
                    "@installation",
                    probe.SourceInstallationId.ToString("D").ToUpperInvariant());
                command.Parameters.AddWithValue("@path", probe.DatabasePath);
                command.Parameters.AddWithValue("@store", probe.StoreGlobalId);
                command.Parameters.AddWithValue("@schema", probe.SchemaVersion);
                command.Parameters.AddWithValue("@tables", probe.TableCount);
                command.Parameters.AddWithValue("@outbox", probe.OutboxMaxId);
                command.Parameters.AddWithValue("@enable", enable ? 1 : 0);
                command.Parameters.AddWithValue("@message", Db(probe.Message));
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                command.Parameters.AddWithValue("@id", connectionId);
                // Exactly one row must change; zero means the id is gone or not NorvaFen.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "Не вдалося оновити підключення NorvaFen.");
            }
        }

        /// <summary>
        /// Gateway counterpart of UpdateReadyConnection. It also sets the transport to
        /// RemoteGateway, replaces the endpoint and protected token, and clears
        /// source_database_path. Name, enable and cursor handling are the same.
        /// </summary>
        private static void UpdateRemoteReadyConnection(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId,
            string displayName,
            string endpoint,
            string protectedToken,
            NorvafenDatabaseProbeResult probe,
            bool enable,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"UPDATE integration_connections
SET display_name=COALESCE(@name,display_name),
    source_installation_id=@installation,
    source_database_path=NULL,
    source_store_global_id=@store,
    source_schema_version=@schema,
    source_table_count=@tables,
    source_outbox_max_id=@outbox,
    source_transport='RemoteGateway',
    source_endpoint_url=@endpoint,
    source_api_token_protected=@token,
    is_enabled=CASE WHEN @enable=1 THEN 1 ELSE is_enabled END,
    last_probe_at_utc=@now,last_probe_state='Ready',
    last_probe_message=@message,updated_at_utc=@now
WHERE id=@id AND connection_type='NorvaFen';";
                command.Parameters.AddWithValue("@name", Db(displayName));
                command.Parameters.AddWithValue(
                    "@installation",
                    probe.SourceInstallationId.ToString("D").ToUpperInvariant());
                command.Parameters.AddWithValue("@store", probe.StoreGlobalId);
                command.Parameters.AddWithValue("@schema", probe.SchemaVersion);
                command.Parameters.AddWithValue("@tables", probe.TableCount);
                command.Parameters.AddWithValue("@outbox", probe.OutboxMaxId);
                command.Parameters.AddWithValue("@endpoint", endpoint);
                command.Parameters.AddWithValue("@token", protectedToken);
                command.Parameters.AddWithValue("@enable", enable ? 1 : 0);
                command.Parameters.AddWithValue("@message", Db(probe.Message));
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                command.Parameters.AddWithValue("@id", connectionId);
                // Exactly one row must change; otherwise the caller's transaction is left
                // uncommitted.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "Не вдалося оновити віддалене підключення NorvaFen.");
            }
        }

        /// <summary>
        /// Keeps one open mapping (active, no end date) per connection and source key, bound to
        /// organizationId from effectiveFromLocal. With an open row for the same organization, a
        /// later requested date changes nothing and an earlier one moves its start back. Without an
        /// open row, an active closed row covering the date must name the same organization;
        /// otherwise a new open row is inserted. A binding to another organization throws.
        /// </summary>
        private static void EnsureOrganizationMapping(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId,
            string sourceOrganizationKey,
            long organizationId,
            DateTime effectiveFromLocal,
            DateTime utcNow)
        {
            long? openMappingId = null;
            long? openMappingOrg = null;
            DateTime? openMappingFrom = null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // LIMIT 2 is enough to tell one open row from several. Only the first, the one
                // with the latest start, is kept.
                command.CommandText =
                    @"SELECT id,organization_id,effective_from
FROM integration_organization_map
WHERE connection_id=@connection
  AND source_organization_key=@key
  AND is_active=1
  AND effective_to IS NULL
ORDER BY effective_from DESC,id DESC
LIMIT 2;";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@key", sourceOrganizationKey);
                using (var reader = command.ExecuteReader())
                {
                    int count = 0;
                    while (reader.Read())
                    {
                        count++;
                        if (count == 1)
                        {
                            openMappingId = reader.GetInt64(0);
                            openMappingOrg = reader.GetInt64(1);
                            // effective_from is parsed with the invariant culture. This method
                            // writes it in yyyy-MM-dd form.
                            openMappingFrom = DateTime.Parse(
                                reader.GetString(2),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.None);
                        }
                    }
                    // Several open rows make the current binding unclear, so nothing is changed
                    // and manual review is required.
                    if (count > 1)
                        throw new InvalidOperationException(
                            "Для джерела NorvaFen знайдено кілька відкритих " +
                            "організаційних прив'язок. Потрібен ручний перегляд " +
                            "конфігурації.");
                }
            }

            if (openMappingId.HasValue)
            {
                // An open row for another organization is refused rather than reassigned.
                if (openMappingOrg.Value != organizationId)
                    throw new InvalidOperationException(
                        "Це джерело NorvaFen уже прив'язане до іншої " +
                        "бухгалтерської організації.");
                // Only an earlier requested date changes the row. Example: an open row from day 40
                // and a request from day 25 moves the start back to day 25, while a request from
                // day 50 leaves day 40 in place.
                if (openMappingFrom.Value.Date > effectiveFromLocal.Date)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Before moving the start back, this looks for an active row of another
                        // organization that starts before the current start and has not ended
                        // before the new one. Example: another organization's row from day 10 to
                        // day 30 overlaps a move back to day 25 and blocks it; one ending on day
                        // 20 does not.
                        command.CommandText =
                            @"SELECT COUNT(*)
FROM integration_organization_map
WHERE connection_id=@connection
  AND source_organization_key=@key
  AND is_active=1
  AND id<>@id
  AND organization_id<>@organization
  AND date(effective_from)<date(@currentFrom)
  AND (effective_to IS NULL OR date(effective_to)>=date(@from));";
                        command.Parameters.AddWithValue("@connection", connectionId);
                        command.Parameters.AddWithValue("@key", sourceOrganizationKey);
                        command.Parameters.AddWithValue("@id", openMappingId.Value);
                        command.Parameters.AddWithValue("@organization", organizationId);
                        command.Parameters.AddWithValue(
                            "@currentFrom",
                            NormalizeDate(openMappingFrom.Value));
                        command.Parameters.AddWithValue(
                            "@from",
                            NormalizeDate(effectiveFromLocal));
                        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                            throw new InvalidOperationException(
                                "Це джерело NorvaFen уже прив'язане до іншої " +
                                "бухгалтерської організації.");
                    }
                    // The row count of this update is not checked; the id comes from the read
                    // above in the same transaction.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            @"UPDATE integration_organization_map
SET effective_from=@from
WHERE id=@id;";
                        command.Parameters.AddWithValue(
                            "@from",
                            NormalizeDate(effectiveFromLocal));
                        command.Parameters.AddWithValue(
                            "@id",
                            openMappingId.Value);
                        command.ExecuteNonQuery();
                    }
                }
                // Either the open row already covered the date or its start was moved back;
                // nothing else is inserted.
                return;
            }

            // No open row: look for any active row, including a closed one, that is in force on
            // the requested date.
            long? existingTargetOrg = null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"SELECT organization_id
FROM integration_organization_map
WHERE connection_id=@connection
  AND source_organization_key=@key
  AND is_active=1
  AND date(effective_from)<=date(@date)
  AND (effective_to IS NULL OR date(effective_to)>=date(@date))
ORDER BY effective_from DESC,id DESC
LIMIT 1;";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@key", sourceOrganizationKey);
                command.Parameters.AddWithValue(
                    "@date",
                    NormalizeDate(effectiveFromLocal));
                var value = command.ExecuteScalar();
                // ExecuteScalar gives null when no row matches; both null and DBNull are treated
                // as no mapping.
                if (value != null && value != DBNull.Value)
                    existingTargetOrg = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            // A same-organization row covering the date is enough, and nothing is inserted even
            // though that row is closed.
            if (existingTargetOrg.HasValue)
            {
                if (existingTargetOrg.Value != organizationId)
                    throw new InvalidOperationException(
                        "Це джерело NorvaFen уже прив'язане до іншої " +
                        "бухгалтерської організації.");
                return;
            }

            // The new row has no end date, so it becomes the open row that the first query finds
            // on the next call.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"INSERT INTO integration_organization_map(
connection_id,source_organization_key,organization_id,
effective_from,effective_to,is_active,created_at_utc)
VALUES(@connection,@key,@organization,@from,NULL,1,@now);";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@key", sourceOrganizationKey);
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue(
                    "@from",
                    NormalizeDate(effectiveFromLocal));
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws unless exactly one active organization has this id; a missing id and an inactive
        /// one give the same message. It runs on the caller's transaction.
        /// </summary>
        private static void DemandActiveOrganization(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"SELECT COUNT(*)
FROM organizations
WHERE id=@id AND is_active=1;";
                command.Parameters.AddWithValue("@id", organizationId);
                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                    throw new InvalidOperationException(
                        "Бухгалтерську організацію не знайдено або вимкнено.");
            }
        }

        /// <summary>
        /// Maps a row in the List/GetConnection column order onto NorvafenDatabaseConnectionRow.
        /// Columns 0 to 24 are read by fixed index. Those read without IsDBNull checks, such as
        /// ids, counts, probe state and sync state, must not be NULL. Columns 25 and 26 are read
        /// only when present, defaulting to LocalFile and null.
        /// </summary>
        private static NorvafenDatabaseConnectionRow ReadConnection(
            SqliteDataReader reader)
        {
            Guid installation;
            Guid? installationValue = null;
            // An installation that is NULL or not a valid GUID becomes null instead of throwing.
            if (!reader.IsDBNull(3) &&
                Guid.TryParse(reader.GetString(3), out installation))
                installationValue = installation;

            return new NorvafenDatabaseConnectionRow
            {
                ConnectionId = reader.GetInt64(0),
                StableUid = reader.GetString(1),
                DisplayName = reader.GetString(2),
                SourceInstallationId = installationValue,
                DatabasePath = reader.IsDBNull(4) ? null : reader.GetString(4),
                StoreGlobalId = reader.IsDBNull(5) ? null : reader.GetString(5),
                SchemaVersion = reader.IsDBNull(6) ? null : reader.GetString(6),
                TableCount = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7),
                SourceOutboxMaxId = reader.GetInt64(8),
                SyncCursorOutboxId = reader.GetInt64(9),
                IsEnabled = reader.GetInt32(10) != 0,
                ProbeState = reader.GetString(11),
                ProbeMessage = reader.IsDBNull(12) ? null : reader.GetString(12),
                LastProbeAtUtc = ReadUtc(reader, 13),
                LastSyncAtUtc = ReadUtc(reader, 14),
                LastSuccessAtUtc = ReadUtc(reader, 15),
                LastSyncState = reader.GetString(16),
                LastSyncMessage = reader.IsDBNull(17) ? null : reader.GetString(17),
                LastSyncReadCount = reader.GetInt32(18),
                LastSyncReceivedCount = reader.GetInt32(19),
                LastSyncSkippedCount = reader.GetInt32(20),
                ReceivedInboxCount = reader.GetInt32(21),
                NeedsReviewInboxCount = reader.GetInt32(22),
                OrganizationId = reader.IsDBNull(23) ? (long?)null : reader.GetInt64(23),
                OrganizationName = reader.IsDBNull(24) ? null : reader.GetString(24),
                SourceTransport=reader.FieldCount>25&&!reader.IsDBNull(25)
                    ? reader.GetString(25) : "LocalFile",
                EndpointUrl=reader.FieldCount>26&&!reader.IsDBNull(26)
                    ? reader.GetString(26) : null,
            };
        }

        /// <summary>
        /// Parses a stored timestamp, keeping any offset or Z marker through RoundtripKind, and
        /// returns it in UTC. NULL or unparsable text gives null instead of an exception, so one
        /// bad value does not break a listing.
        /// </summary>
        private static DateTime? ReadUtc(SqliteDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
                return null;
            DateTime value;
            if (!DateTime.TryParse(
                    reader.GetString(index),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out value))
                return null;
            // Text without an offset parses with Kind Unspecified, and ToUniversalTime then treats
            // it as local time.
            return value.ToUniversalTime();
        }

        /// <summary>
        /// Runs a scalar query on the source database through the probe service's helper and
        /// returns it as a long.
        /// </summary>
        private static long Count(SqliteConnection connection, string sql)
        {
            return NorvafenDatabaseProbeService.ScalarLong(connection, sql);
        }

        /// <summary>
        /// Appends one audit row on the caller's transaction, so it commits or rolls back with the
        /// change it describes. Null organization or user ids are stored as SQL NULL, and
        /// detailsJson is stored exactly as given.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long? organizationId,
            long? userId,
            string action,
            string entityType,
            string entityId,
            string reason,
            string detailsJson,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"INSERT INTO accounting_audit_log(
organization_id,user_id,action_code,entity_type,entity_id,
reason,details_json,created_at_utc)
VALUES(@organization,@user,@action,@entityType,@entityId,
@reason,@details,@now);";
                command.Parameters.AddWithValue(
                    "@organization",
                    organizationId.HasValue ? (object)organizationId.Value : DBNull.Value);
                command.Parameters.AddWithValue(
                    "@user",
                    userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@reason", reason);
                command.Parameters.AddWithValue("@details", detailsJson);
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps null to DBNull.Value so the parameter writes SQL NULL; any other string passes
        /// through unchanged.
        /// </summary>
        private static object Db(string value)
        {
            return value ?? (object)DBNull.Value;
        }

        /// <summary>
        /// Converts to UTC and formats with the round-trip "o" specifier, so a Utc value ends in Z
        /// with seven fractional digits. A value of Kind Unspecified is treated as local time by
        /// ToUniversalTime.
        /// </summary>
        private static string Utc(DateTime value)
        {
            return value.ToUniversalTime().ToString("o");
        }

        /// <summary>
        /// Keeps only the calendar date as yyyy-MM-dd, with no time zone conversion, so 00:00 and
        /// 23:59 on the same day give the same text. The mapping queries compare this text through
        /// SQLite's date() function.
        /// </summary>
        private static string NormalizeDate(DateTime value)
        {
            return DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string Json(string value)
        {
            var sb = new StringBuilder();
            var normalized = value ?? string.Empty;
            for (int i = 0; i < normalized.Length; i++)
            {
                var ch = normalized[i];
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        // Characters from 0x20 upward, including non-ASCII ones, are copied
                        // unchanged.
                        if (ch < 0x20)
                            sb.Append("\\u")
                              .Append(((int)ch)
                                  .ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Snapshot of one clashing row, used only by Register. SourceTransport is not null here
        /// because FindExisting substitutes LocalFile for NULL.
        /// </summary>
        private sealed class ExistingConnection
        {
            public long ConnectionId { get; set; }
            public string DatabasePath { get; set; }
            public string SourceInstallationId { get; set; }
            public string SourceTransport { get; set; }
        }
    }
}

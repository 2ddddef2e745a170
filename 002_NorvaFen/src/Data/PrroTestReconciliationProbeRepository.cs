/*
 * Stores and reads the results of TEST-environment reconciliation probes in a SQLite table, one
 * row per probe run. Record checks its inputs, flattens a probe result (its lastChk and statusRro
 * parts) and an assessment into one row, and returns the row as read back through GetById. GetById
 * and GetRecent share the SelectColumns list and the Read mapper, so the column order in both must
 * stay aligned. Every public method calls EnsureSchema first, so the table and its later-added
 * columns exist before any query runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data;

public sealed class PrroTestReconciliationProbeRepository
{
    public void EnsureSchema()
    {
        // Another repository's schema setup runs first, on its own connection, before this table
        // is created.
        new PrroTransportReconciliationRepository().EnsureSchema();
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        // The CHECK constraints reject any environment other than 'TEST', any run_state or
        // preview_decision outside the listed values, and any hash column whose length is not 64.
        // A value that breaks one of these makes the insert in Record throw.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS prro_native_reconciliation_probe_runs(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 case_id INTEGER NOT NULL,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 environment TEXT NOT NULL DEFAULT 'TEST',
 probe_kind TEXT NOT NULL,
 adapter_id TEXT NOT NULL,
 endpoint_display TEXT NULL,
 run_state TEXT NOT NULL,
 preview_decision TEXT NOT NULL,
 last_chk_status_code INTEGER NULL,
 status_rro_status_code INTEGER NULL,
 remote_document_found INTEGER NULL,
 observed_local_number INTEGER NULL,
 observed_xml_sha256 TEXT NULL,
 data_sign_signature_verified INTEGER NOT NULL DEFAULT 0,
 chain_proof_verified INTEGER NOT NULL DEFAULT 0,
 open_shift INTEGER NULL,
 online INTEGER NULL,
 last_signer TEXT NULL,
 evidence_sha256 TEXT NOT NULL,
 message TEXT NULL,
 created_at TEXT NOT NULL,
 CHECK(environment='TEST'),
 CHECK(run_state IN ('NotConfigured','PreviewReady','NeedsReview','Failed')),
 CHECK(preview_decision IN ('ConfirmedAccepted','ConfirmedNotSaved','NeedsReview')),
 CHECK(remote_document_found IS NULL OR remote_document_found IN (0,1)),
 CHECK(data_sign_signature_verified IN (0,1)),
 CHECK(chain_proof_verified IN (0,1)),
 CHECK(open_shift IS NULL OR open_shift IN (0,1)),
 CHECK(online IS NULL OR online IN (0,1)),
 CHECK(observed_xml_sha256 IS NULL OR length(observed_xml_sha256)=64),
 CHECK(length(evidence_sha256)=64)
);
CREATE INDEX IF NOT EXISTS ix_prro_native_reconciliation_probe_runs_case
 ON prro_native_reconciliation_probe_runs(store_id,case_id,id);
""";
        command.ExecuteNonQuery();
        // These columns are not in the CREATE TABLE, so they are added by ALTER TABLE on both new
        // and existing databases. Each call is skipped once its column exists, so running
        // EnsureSchema repeatedly is harmless.
        EnsureColumn("prro_native_reconciliation_probe_runs", "document_identity_verified", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("prro_native_reconciliation_probe_runs", "observed_fiscal_number", "TEXT NULL");
        EnsureColumn("prro_native_reconciliation_probe_runs", "observed_previous_xml_sha256", "TEXT NULL");
        EnsureColumn("prro_native_reconciliation_probe_runs", "observed_document_type", "TEXT NULL");
        EnsureColumn("prro_native_reconciliation_probe_runs", "observed_fiscal_document_number", "TEXT NULL");
    }

    /// <summary>
    /// Writes one probe run and returns it as stored, with empty strings in place of NULL text. A
    /// null result is allowed and yields adapter 'UNKNOWN' with every observed field NULL or 0. A
    /// null or non-hash evidence value throws before the schema or the table is touched.
    /// </summary>
    public PrroTestReconciliationProbeRunRow Record(
        long caseId,
        long storeId,
        long fiscalProfileId,
        PrroTestReconciliationProbeResult result,
        PrroTestReconciliationProbeAssessment assessment,
        DateTime utcNow)
    {
        // A non-positive store or profile id also throws here, and the exception still names
        // caseId.
        if (caseId <= 0 || storeId <= 0 || fiscalProfileId <= 0) throw new ArgumentOutOfRangeException(nameof(caseId));
        if (assessment == null || !PrroTransportHandoffPolicy.IsSha256(assessment.EvidenceSha256))
            throw new InvalidOperationException("Probe assessment evidence SHA is required.");
        EnsureSchema();
        var lastChk = result?.LastChk;
        var status = result?.StatusRro;
        long id;
        using (var connection = Database.OpenConnection())
        {
            using var transaction = Database.BeginWriteTransaction(connection);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The INSERT and SELECT last_insert_rowid() run as one command, so ExecuteScalar
            // returns the new row's id from the same connection.
            command.CommandText = """
INSERT INTO prro_native_reconciliation_probe_runs(case_id,store_id,fiscal_profile_id,environment,probe_kind,adapter_id,endpoint_display,run_state,preview_decision,last_chk_status_code,status_rro_status_code,remote_document_found,observed_local_number,observed_xml_sha256,document_identity_verified,observed_fiscal_number,observed_previous_xml_sha256,observed_document_type,observed_fiscal_document_number,data_sign_signature_verified,chain_proof_verified,open_shift,online,last_signer,evidence_sha256,message,created_at)
VALUES(@case,@store,@profile,'TEST',@kind,@adapter,@endpoint,@state,@decision,@lastStatus,@rroStatus,@found,@local,@xmlSha,@identity,@fiscalNumber,@prevSha,@docType,@fiscalDocNumber,@dataVerified,@chain,@open,@online,@signer,@evidence,@message,@now);
SELECT last_insert_rowid();
""";
            command.Parameters.AddWithValue("@case", caseId);
            command.Parameters.AddWithValue("@store", storeId);
            command.Parameters.AddWithValue("@profile", fiscalProfileId);
            command.Parameters.AddWithValue("@kind", "lastChk+statusRro");
            command.Parameters.AddWithValue("@adapter", Db(result == null ? "UNKNOWN" : result.AdapterId));
            command.Parameters.AddWithValue("@endpoint", Db(result == null ? null : result.EndpointDisplay));
            command.Parameters.AddWithValue("@state", assessment.RunState);
            command.Parameters.AddWithValue("@decision", assessment.PreviewDecision);
            command.Parameters.AddWithValue("@lastStatus", lastChk?.StatusCode == null ? DBNull.Value : lastChk.StatusCode.Value);
            command.Parameters.AddWithValue("@rroStatus", status?.StatusCode == null ? DBNull.Value : status.StatusCode.Value);
            // NULL means no lastChk was available. Only an explicit false stores 0, so a lastChk
            // whose flag is true or unset stores 1.
            command.Parameters.AddWithValue("@found", lastChk == null ? DBNull.Value : lastChk.RemoteDocumentFound != false ? 1 : 0);
            command.Parameters.AddWithValue("@local", lastChk?.ObservedLocalNumber == null ? DBNull.Value : lastChk.ObservedLocalNumber.Value);
            // Hashes are trimmed and lowercased but not length-checked here. A value that is not
            // 64 characters fails the table's CHECK, and the transaction is rolled back when it is
            // disposed without Commit.
            command.Parameters.AddWithValue("@xmlSha", Db(NormalizeSha(lastChk?.ObservedXmlSha256)));
            // Unlike the nullable columns, the verification flags collapse both null and false to
            // 0.
            command.Parameters.AddWithValue("@identity", lastChk?.DocumentIdentityVerified == true ? 1 : 0);
            command.Parameters.AddWithValue("@fiscalNumber", Db(lastChk?.ObservedFiscalNumber));
            command.Parameters.AddWithValue("@prevSha", Db(NormalizeSha(lastChk?.ObservedPreviousXmlSha256)));
            command.Parameters.AddWithValue("@docType", Db(lastChk?.ObservedDocumentType));
            command.Parameters.AddWithValue("@fiscalDocNumber", Db(lastChk?.ObservedFiscalDocumentNumber));
            command.Parameters.AddWithValue("@dataVerified", lastChk?.DataSignSignatureVerified == true ? 1 : 0);
            command.Parameters.AddWithValue("@chain", lastChk?.ChainProofVerified == true ? 1 : 0);
            command.Parameters.AddWithValue("@open", BoolDb(status?.OpenShift));
            command.Parameters.AddWithValue("@online", BoolDb(status?.Online));
            command.Parameters.AddWithValue("@signer", Db(status?.LastSigner));
            command.Parameters.AddWithValue("@evidence", assessment.EvidenceSha256.ToLowerInvariant());
            command.Parameters.AddWithValue("@message", Db(assessment.Message));
            // The "o" round-trip format keeps the DateTime kind, so ReadDate can parse it back
            // exactly. A UTC value ends in Z.
            command.Parameters.AddWithValue("@now", utcNow.ToString("o"));
            id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            transaction.Commit();
        }
        // The row is read back on a new connection after the commit, so the returned object
        // reflects the stored values, including trimming and lowercasing.
        return GetById(id);
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public PrroTestReconciliationProbeRunRow GetById(long id)
    {
        EnsureSchema();
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " FROM prro_native_reconciliation_probe_runs WHERE id=@id LIMIT 1;";
        command.Parameters.AddWithValue("@id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// Returns the store's runs newest first, ordered by descending id rather than created_at.
    /// </summary>
    public List<PrroTestReconciliationProbeRunRow> GetRecent(long storeId, int limit = 500)
    {
        EnsureSchema();
        var result = new List<PrroTestReconciliationProbeRunRow>();
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " FROM prro_native_reconciliation_probe_runs WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";
        command.Parameters.AddWithValue("@store", storeId);
        // The limit is clamped to the range 1 to 2000, so 0 becomes 1 and 5000 becomes 2000.
        command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(2000, limit)));
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Read(reader));
        return result;
    }

    /// <summary>
    /// COALESCE turns NULL text columns into empty strings, so Read can call GetString on them
    /// without a null check. The integer and boolean columns stay nullable and are checked with
    /// IsDBNull instead.
    /// </summary>
    private const string SelectColumns = "SELECT id,case_id,store_id,fiscal_profile_id,environment,probe_kind,adapter_id,COALESCE(endpoint_display,''),run_state,preview_decision,last_chk_status_code,status_rro_status_code,remote_document_found,observed_local_number,COALESCE(observed_xml_sha256,''),document_identity_verified,COALESCE(observed_fiscal_number,''),COALESCE(observed_previous_xml_sha256,''),COALESCE(observed_document_type,''),COALESCE(observed_fiscal_document_number,''),data_sign_signature_verified,chain_proof_verified,open_shift,online,COALESCE(last_signer,''),evidence_sha256,COALESCE(message,''),created_at";

    /// <summary>
    /// Reads by position, so each index must match its place in SelectColumns. For example, index
    /// 15 is document_identity_verified and index 27 is created_at.
    /// </summary>
    private static PrroTestReconciliationProbeRunRow Read(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), CaseId = r.GetInt64(1), StoreId = r.GetInt64(2), FiscalProfileId = r.GetInt64(3), Environment = r.GetString(4), ProbeKind = r.GetString(5), AdapterId = r.GetString(6), EndpointDisplay = r.GetString(7), RunState = r.GetString(8), PreviewDecision = r.GetString(9),
        LastChkStatusCode = r.IsDBNull(10) ? null : Convert.ToInt32(r.GetInt64(10), CultureInfo.InvariantCulture), StatusRroStatusCode = r.IsDBNull(11) ? null : Convert.ToInt32(r.GetInt64(11), CultureInfo.InvariantCulture),
        RemoteDocumentFound = r.IsDBNull(12) ? null : r.GetInt64(12) != 0, ObservedLocalNumber = r.IsDBNull(13) ? null : r.GetInt32(13), ObservedXmlSha256 = r.GetString(14),
        DocumentIdentityVerified = r.GetInt64(15)!=0,ObservedFiscalNumber=r.GetString(16),ObservedPreviousXmlSha256=r.GetString(17),ObservedDocumentType=r.GetString(18),ObservedFiscalDocumentNumber=r.GetString(19),
        DataSignSignatureVerified = r.GetInt64(20) != 0, ChainProofVerified = r.GetInt64(21) != 0, OpenShift = r.IsDBNull(22) ? null : r.GetInt64(22) != 0, Online = r.IsDBNull(23) ? null : r.GetInt64(23) != 0, LastSigner = r.GetString(24), EvidenceSha256 = r.GetString(25), Message = r.GetString(26), CreatedAt = ReadDate(r.GetString(27))
    };

    private static void EnsureColumn(string table, string column, string definition)
    {
        using var connection = Database.OpenConnection();
        var exists = false;
        using (var info = connection.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(" + table + ");";
            using var reader = info.ExecuteReader();
            // Field 1 of each table_info row is the column name.
            while (reader.Read()) if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
        }
        if (exists) return;
        using var command = connection.CreateCommand();
        command.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition + ";";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Blank or whitespace-only strings become NULL, and other strings are stored trimmed. For
    /// example, "  abc " is stored as "abc".
    /// </summary>
    private static object Db(string value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    /// <summary>
    /// Keeps three states: null becomes NULL, true becomes 1 and false becomes 0.
    /// </summary>
    private static object BoolDb(bool? value) => value == null ? DBNull.Value : value.Value ? 1 : 0;
    /// <summary>
    /// Lowercasing makes stored hashes compare consistently whatever case the caller supplied.
    /// </summary>
    private static string NormalizeSha(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

    private static DateTime ReadDate(string value)
    {
        // RoundtripKind restores the Kind written by the "o" format, and a value that cannot be
        // parsed becomes DateTime.MinValue instead of throwing.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result) ? result : DateTime.MinValue;
    }
}

/*
 * Two SQLite-backed stores. The first keeps one shift-state row per fiscal profile, written by a
 * full-row upsert and read back into a snapshot. The second records signing evidence per fiscal
 * job, but only after checking the validation report and the sign/verify result. It then checks,
 * inside one transaction, the state and XML hash of the job's row in
 * prro_native_submission_documents. Every public method opens its own connection through
 * Database.OpenConnection, and both constructors create their tables first. Timestamps are stored
 * as round-trip "o" text in UTC and parsed back to UTC.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    /// <summary>Local durable PRRO shift state, one row per fiscal profile.</summary>
    public sealed class PrroNativeShiftStateRepository
    {
        /// <summary>
        /// Creating an instance runs the schema step every time; because both statements use IF NOT
        /// EXISTS, repeated runs leave existing tables and rows untouched.
        /// </summary>
        public PrroNativeShiftStateRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // fiscal_profile_id is the primary key, so each profile has at most one row. Only
                // state and updated_at are required. The secondary index covers lookups by state,
                // with the profile id as a tiebreak column.
                command.CommandText =
@"CREATE TABLE IF NOT EXISTS prro_native_shift_state(
 fiscal_profile_id INTEGER PRIMARY KEY,
 state TEXT NOT NULL,
 opened_at TEXT NULL,
 opening_document_uid TEXT NULL,
 opening_xml_sha256 TEXT NULL,
 last_accepted_local_number INTEGER NULL,
 last_accepted_xml_sha256 TEXT NULL,
 pending_document_uid TEXT NULL,
 pending_document_kind TEXT NULL,
 pending_xml_sha256 TEXT NULL,
 last_error TEXT NULL,
 updated_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_shift_state_state
 ON prro_native_shift_state(state,fiscal_profile_id);";
                command.ExecuteNonQuery();
            }
        }

        public PrroNativeShiftSnapshot Get(long fiscalProfileId)
        {
            // Zero and negative ids are rejected before any connection is opened.
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException("fiscalProfileId");
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT fiscal_profile_id,state,opened_at,opening_document_uid,
opening_xml_sha256,last_accepted_local_number,last_accepted_xml_sha256,
pending_document_uid,pending_document_kind,pending_xml_sha256,last_error,updated_at
FROM prro_native_shift_state WHERE fiscal_profile_id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", fiscalProfileId);
                using (SqliteDataReader r = command.ExecuteReader())
                {
                    // A profile with no row yields null rather than an exception, so callers must
                    // handle the null case.
                    if (!r.Read()) return null;
                    // The ordinals below follow the SELECT column order exactly, so reordering
                    // that list breaks the mapping. updated_at is NOT NULL, so it is parsed
                    // without a null check, and unparsable text throws InvalidOperationException.
                    return new PrroNativeShiftSnapshot
                    {
                        FiscalProfileId = r.GetInt64(0),
                        State = r.GetString(1),
                        OpenedAtUtc = ReadNullableDate(r,2),
                        OpeningDocumentUid = ReadNullableString(r,3),
                        OpeningXmlSha256 = ReadNullableString(r,4),
                        LastAcceptedLocalNumber = r.IsDBNull(5) ? (int?)null : r.GetInt32(5),
                        LastAcceptedXmlSha256 = ReadNullableString(r,6),
                        PendingDocumentUid = ReadNullableString(r,7),
                        PendingDocumentKind = ReadNullableString(r,8),
                        PendingXmlSha256 = ReadNullableString(r,9),
                        LastError = ReadNullableString(r,10),
                        UpdatedAtUtc = ReadDate(r.GetString(11))
                    };
                }
            }
        }

        public void Save(PrroNativeShiftSnapshot value)
        {
            // All three checks run before the database is touched, so an invalid snapshot writes
            // nothing.
            if (value == null) throw new ArgumentNullException("value");
            if (value.FiscalProfileId <= 0) throw new InvalidOperationException("FiscalProfileId is invalid.");
            if (!PrroNativeShiftStates.IsKnown(value.State)) throw new InvalidOperationException("Shift state is invalid.");
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // On conflict, every column is replaced by the new values. A snapshot whose
                // optional fields are null therefore clears them in the stored row instead of
                // keeping the old values.
                command.CommandText =
@"INSERT INTO prro_native_shift_state(
fiscal_profile_id,state,opened_at,opening_document_uid,opening_xml_sha256,
last_accepted_local_number,last_accepted_xml_sha256,pending_document_uid,
pending_document_kind,pending_xml_sha256,last_error,updated_at)
VALUES(@id,@state,@opened,@openUid,@openSha,@local,@lastSha,@pendingUid,@pendingKind,@pendingSha,@error,@now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET
state=excluded.state,opened_at=excluded.opened_at,
opening_document_uid=excluded.opening_document_uid,opening_xml_sha256=excluded.opening_xml_sha256,
last_accepted_local_number=excluded.last_accepted_local_number,
last_accepted_xml_sha256=excluded.last_accepted_xml_sha256,
pending_document_uid=excluded.pending_document_uid,pending_document_kind=excluded.pending_document_kind,
pending_xml_sha256=excluded.pending_xml_sha256,last_error=excluded.last_error,updated_at=excluded.updated_at;";
                command.Parameters.AddWithValue("@id", value.FiscalProfileId);
                command.Parameters.AddWithValue("@state", value.State);
                command.Parameters.AddWithValue("@opened", DbDate(value.OpenedAtUtc));
                // Through Db, a whitespace-only uid is stored as NULL and reads back as null, not
                // as the original spaces.
                command.Parameters.AddWithValue("@openUid", Db(value.OpeningDocumentUid));
                command.Parameters.AddWithValue("@openSha", Db(value.OpeningXmlSha256));
                // The local number is nullable, so a missing value is bound as DBNull instead of a
                // default of zero.
                command.Parameters.AddWithValue("@local", value.LastAcceptedLocalNumber.HasValue ? (object)value.LastAcceptedLocalNumber.Value : DBNull.Value);
                command.Parameters.AddWithValue("@lastSha", Db(value.LastAcceptedXmlSha256));
                command.Parameters.AddWithValue("@pendingUid", Db(value.PendingDocumentUid));
                command.Parameters.AddWithValue("@pendingKind", Db(value.PendingDocumentKind));
                command.Parameters.AddWithValue("@pendingSha", Db(value.PendingXmlSha256));
                command.Parameters.AddWithValue("@error", Db(value.LastError));
                // updated_at always comes from the current clock; any UpdatedAtUtc set on the
                // snapshot is ignored when saving.
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null, empty or whitespace text becomes DBNull; other text is trimmed, so " abc " is
        /// stored as "abc".
        /// </summary>
        private static object Db(string value) { return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim(); }
        /// <summary>
        /// A DateTime of Unspecified kind is treated as local by ToUniversalTime before it is
        /// formatted.
        /// </summary>
        private static object DbDate(DateTime? value) { return value.HasValue ? (object)value.Value.ToUniversalTime().ToString("o") : (object)DBNull.Value; }
        private static string ReadNullableString(SqliteDataReader r, int i) { return r.IsDBNull(i) ? null : r.GetString(i); }
        private static DateTime? ReadNullableDate(SqliteDataReader r, int i) { return r.IsDBNull(i) ? (DateTime?)null : ReadDate(r.GetString(i)); }
        /// <summary>
        /// RoundtripKind keeps a trailing "Z" or an explicit offset in the text. Text without
        /// either parses as Unspecified kind and is then treated as local time when converted to
        /// UTC.
        /// </summary>
        private static DateTime ReadDate(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed)) throw new InvalidOperationException("Invalid durable PRRO shift timestamp.");
            return parsed.ToUniversalTime();
        }
    }

    /// <summary>Local evidence that the exact submitted XML passed validation and was signed and verified locally.</summary>
    public sealed class PrroNativeSigningEvidenceRepository
    {
        /// <summary>
        /// As with the shift-state store, the table is created on construction and left alone if it
        /// already exists.
        /// </summary>
        public PrroNativeSigningEvidenceRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // fiscal_job_id is the primary key, so each job holds at most one evidence row,
                // and every column is required.
                command.CommandText =
@"CREATE TABLE IF NOT EXISTS prro_native_signing_evidence(
 fiscal_job_id INTEGER PRIMARY KEY,
 fiscal_profile_id INTEGER NOT NULL,
 xml_sha256 TEXT NOT NULL,
 signed_container_sha256 TEXT NOT NULL,
 schema_id TEXT NOT NULL,
 schema_bundle_fingerprint_sha256 TEXT NOT NULL,
 signer_certificate_identity_sha256 TEXT NOT NULL,
 signer_id TEXT NOT NULL,
 algorithm_display TEXT NOT NULL,
 created_at TEXT NOT NULL
);";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes evidence for a job whose submission is still Prepared, or confirms matching
        /// evidence for one already Signed, and returns the row as stored. fiscalJobId is not
        /// range-checked here; an id with no submission row fails on the lookup further down.
        /// </summary>
        public PrroNativeSigningEvidence SaveBeforeSigned(
            long fiscalJobId,
            PrroFiscalXmlValidationReport validation,
            PrroFiscalDocumentDryRunResult signed,
            string signerId,
            string algorithmDisplay,
            DateTime utcNow)
        {
            if (validation == null) throw new ArgumentNullException("validation");
            if (signed == null) throw new ArgumentNullException("signed");
            // The validation report must be ready for signing, and both its XML hash and its
            // schema bundle hash must pass IsSha256.
            if (!validation.ReadyForSigning || !PrroTransportHandoffPolicy.IsSha256(validation.XmlSha256) || !PrroTransportHandoffPolicy.IsSha256(validation.SchemaSha256))
                throw new InvalidOperationException("Signing evidence requires trusted complete XSD validation with bundle fingerprint.");
            // The signing result must show a passed validation gate and a passed signature round
            // trip, with TransportAuthorized not set. Its container and certificate hashes must
            // pass IsSha256, and its XML hash must equal the validation hash, ignoring case.
            if (!signed.ValidationGatePassed || !signed.SignatureRoundTripPassed || signed.TransportAuthorized || !PrroTransportHandoffPolicy.IsSha256(signed.SignedContainerSha256) || !PrroTransportHandoffPolicy.IsSha256(signed.SignerCertificateIdentitySha256) || !string.Equals(signed.XmlSha256,validation.XmlSha256,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Signing evidence does not match successful v0.40 local sign/verify.");
            // Hashes are lowercased so stored text is uniform. Free-text fields are trimmed and
            // length-limited by DemandText, which can throw before any connection is opened.
            PrroNativeSigningEvidence value = new PrroNativeSigningEvidence
            {
                FiscalJobId=fiscalJobId,
                FiscalProfileId=signed.FiscalProfileId,
                XmlSha256=signed.XmlSha256.ToLowerInvariant(),
                SignedContainerSha256=signed.SignedContainerSha256.ToLowerInvariant(),
                SchemaId=DemandText(validation.SchemaId,"SchemaId",128),
                SchemaBundleFingerprintSha256=validation.SchemaSha256.ToLowerInvariant(),
                SignerCertificateIdentitySha256=signed.SignerCertificateIdentitySha256.ToLowerInvariant(),
                SignerId=DemandText(signerId,"SignerId",128),
                AlgorithmDisplay=DemandText(algorithmDisplay,"AlgorithmDisplay",256),
                CreatedAtUtc=utcNow.ToUniversalTime()
            };
            // The submission read, the upsert and the re-read all share one transaction. It is
            // committed only on the success paths; any exception disposes it uncommitted, which
            // rolls back the write.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string state; string xmlSha;
                using (SqliteCommand select = connection.CreateCommand())
                {
                    select.Transaction=tx;
                    // Only the state and XML hash of the job's submission row are needed for the
                    // checks that follow.
                    select.CommandText="SELECT state,xml_sha256\r\nFROM prro_native_submission_documents\r\nWHERE fiscal_job_id=@job\r\nLIMIT 1;";
                    select.Parameters.AddWithValue("@job",fiscalJobId);
                    using (SqliteDataReader r=select.ExecuteReader()) {
                        if(!r.Read()) throw new InvalidOperationException("Durable submission not found for signing evidence.");
                        state=r.GetString(0); xmlSha=r.GetString(1);
                    }
                }
                // Evidence must describe the same XML the submission row recorded, ignoring case.
                if(!string.Equals(xmlSha,value.XmlSha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Signing evidence XML differs from durable submission.");
                PrroNativeSigningEvidence existing=Get(connection,tx,fiscalJobId);
                // For a Signed submission nothing is written. The call succeeds only if stored
                // evidence exists and matches, which makes a repeated call after signing return
                // the stored row.
                if(state=="Signed") {
                    if(existing==null || !Equivalent(existing,value)) throw new InvalidOperationException("Signed submission already exists without identical immutable signing evidence.");
                    tx.Commit(); return existing;
                }
                // Any state other than Prepared or Signed is refused.
                if(state!="Prepared") throw new InvalidOperationException("Signing evidence may be created/replaced only while submission is Prepared.");
                using (SqliteCommand insert=connection.CreateCommand()) {
                    insert.Transaction=tx;
                    // While the submission is Prepared, an existing row for the job is fully
                    // replaced, so a retried signing before the state change overwrites the
                    // earlier evidence.
                    insert.CommandText=
@"INSERT INTO prro_native_signing_evidence(
fiscal_job_id,fiscal_profile_id,xml_sha256,signed_container_sha256,
schema_id,schema_bundle_fingerprint_sha256,signer_certificate_identity_sha256,
signer_id,algorithm_display,created_at)
VALUES(@job,@profile,@xml,@signed,@schema,@schemaSha,@cert,@signer,@algo,@now)
ON CONFLICT(fiscal_job_id) DO UPDATE SET
fiscal_profile_id=excluded.fiscal_profile_id,
xml_sha256=excluded.xml_sha256,
signed_container_sha256=excluded.signed_container_sha256,
schema_id=excluded.schema_id,
schema_bundle_fingerprint_sha256=excluded.schema_bundle_fingerprint_sha256,
signer_certificate_identity_sha256=excluded.signer_certificate_identity_sha256,
signer_id=excluded.signer_id,
algorithm_display=excluded.algorithm_display,
created_at=excluded.created_at;";
                    Bind(insert,value);
                    insert.ExecuteNonQuery();
                }
                // Re-reading inside the transaction returns values as they came back from storage,
                // including CreatedAtUtc parsed from its stored text.
                PrroNativeSigningEvidence saved=Get(connection,tx,fiscalJobId);
                tx.Commit();
                return saved;
            }
        }

        /// <summary>
        /// Opens a separate connection with no transaction, and returns null when the job has no
        /// evidence.
        /// </summary>
        public PrroNativeSigningEvidence Get(long fiscalJobId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                return Get(connection,null,fiscalJobId);
        }

        /// <summary>
        /// Shared reader for both entry points; tx is null when called outside SaveBeforeSigned.
        /// </summary>
        private static PrroNativeSigningEvidence Get(SqliteConnection c,SqliteTransaction tx,long fiscalJobId)
        {
            using (SqliteCommand cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="SELECT fiscal_job_id,fiscal_profile_id,xml_sha256,signed_container_sha256,\r\nschema_id,schema_bundle_fingerprint_sha256,signer_certificate_identity_sha256,\r\nsigner_id,algorithm_display,created_at\r\nFROM prro_native_signing_evidence\r\nWHERE fiscal_job_id=@job LIMIT 1;";
                cmd.Parameters.AddWithValue("@job",fiscalJobId);
                using (SqliteDataReader r=cmd.ExecuteReader())
                {
                    if(!r.Read()) return null;
                    // created_at is parsed with DateTime.Parse, so malformed text raises
                    // FormatException rather than the InvalidOperationException used by the
                    // shift-state store.
                    return new PrroNativeSigningEvidence {
                        FiscalJobId=r.GetInt64(0),
                        FiscalProfileId=r.GetInt64(1),
                        XmlSha256=r.GetString(2),
                        SignedContainerSha256=r.GetString(3),
                        SchemaId=r.GetString(4),
                        SchemaBundleFingerprintSha256=r.GetString(5),
                        SignerCertificateIdentitySha256=r.GetString(6),
                        SignerId=r.GetString(7),
                        AlgorithmDisplay=r.GetString(8),
                        CreatedAtUtc=DateTime.Parse(r.GetString(9),null,DateTimeStyles.RoundtripKind).ToUniversalTime()
                    };
                }
            }
        }

        /// <summary>
        /// The parameter names here must match the VALUES list of the upsert in SaveBeforeSigned.
        /// </summary>
        private static void Bind(SqliteCommand cmd,PrroNativeSigningEvidence e)
        {
            cmd.Parameters.AddWithValue("@job",e.FiscalJobId);
            cmd.Parameters.AddWithValue("@profile",e.FiscalProfileId);
            cmd.Parameters.AddWithValue("@xml",e.XmlSha256);
            cmd.Parameters.AddWithValue("@signed",e.SignedContainerSha256);
            cmd.Parameters.AddWithValue("@schema",e.SchemaId);
            cmd.Parameters.AddWithValue("@schemaSha",e.SchemaBundleFingerprintSha256);
            cmd.Parameters.AddWithValue("@cert",e.SignerCertificateIdentitySha256);
            cmd.Parameters.AddWithValue("@signer",e.SignerId);
            cmd.Parameters.AddWithValue("@algo",e.AlgorithmDisplay);
            cmd.Parameters.AddWithValue("@now",e.CreatedAtUtc.ToString("o"));
        }

        /// <summary>
        /// FiscalJobId is left out because the row was already fetched by that key, and
        /// CreatedAtUtc is left out so a retry with a new clock value still matches. Hashes compare
        /// without case; SchemaId, SignerId and AlgorithmDisplay compare ordinally.
        /// </summary>
        private static bool Equivalent(PrroNativeSigningEvidence a,PrroNativeSigningEvidence b)
        {
            return a.FiscalProfileId==b.FiscalProfileId
                && string.Equals(a.XmlSha256,b.XmlSha256,StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.SignedContainerSha256,b.SignedContainerSha256,StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.SchemaId,b.SchemaId,StringComparison.Ordinal)
                && string.Equals(a.SchemaBundleFingerprintSha256,b.SchemaBundleFingerprintSha256,StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.SignerCertificateIdentitySha256,b.SignerCertificateIdentitySha256,StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.SignerId,b.SignerId,StringComparison.Ordinal)
                && string.Equals(a.AlgorithmDisplay,b.AlgorithmDisplay,StringComparison.Ordinal);
        }

        /// <summary>
        /// Null becomes empty and fails the check. Accepted text is trimmed to 1 through max
        /// characters: "  abc  " returns "abc", while a 129-character SchemaId throws.
        /// </summary>
        private static string DemandText(string value,string name,int max)
        {
            string text=(value??string.Empty).Trim();
            if(text.Length==0 || text.Length>max) throw new InvalidOperationException(name+" is invalid.");
            return text;
        }
    }
}

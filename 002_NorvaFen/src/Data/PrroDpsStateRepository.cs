/*
 * Stores per-fiscal-profile runtime state for a fixed TEST tax endpoint, and a log of each
 * exchange attempt, in SQLite through Database. GetOrCreateTestState seeds and reads the state row
 * inside one write transaction, then checks the stored endpoint. The state updates match the row
 * only when its environment is 'TEST' and its host and port equal the fixed values, and they throw
 * unless exactly one row changes. Exchange rows start as 'Prepared' in BeginExchange, which
 * returns the row id; the MarkExchange methods then move them through 'Sending', 'Response' or
 * 'Unknown', and GetLatestExchangeForJob reads back the newest attempt for a job. Timestamps are
 * written as UTC round-trip "o" strings and parsed back with RoundtripKind.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Has no fields. Each public call opens and disposes its own connection, so separate calls
    /// never share a transaction.
    /// </summary>
    public sealed class PrroDpsStateRepository
    {
        /// <summary>
        /// Returns the profile's state row, inserting a closed-shift TEST row first if none exists,
        /// and rejects a non-positive id before touching the database.
        /// </summary>
        public PrroDpsProfileRuntimeState GetOrCreateTestState(long fiscalProfileId)
        {
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException(nameof(fiscalProfileId));
            // The insert and the select run on one write transaction, so the select sees the row
            // the insert may have just added.
            using (var connection = Database.OpenConnection())
            using (var transaction = Database.BeginWriteTransaction(connection))
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Seeds shift_open 0 and next_local_number 1. OR IGNORE skips the insert when
                    // it would break a table constraint, so an existing row keeps its stored
                    // environment and endpoint. The check after commit then judges that stored
                    // row.
                    command.CommandText = @"
INSERT OR IGNORE INTO prro_dps_profile_state(
 fiscal_profile_id,environment,endpoint_host,endpoint_port,shift_open,next_local_number,updated_at)
VALUES(@profile,'TEST',@host,@port,0,1,@now);";
                    command.Parameters.AddWithValue("@profile", fiscalProfileId);
                    command.Parameters.AddWithValue("@host", "cabinet.tax.gov.ua");
                    command.Parameters.AddWithValue("@port", 9443);
                    // The "o" format gives a round-trip string, and ReadState parses it back with
                    // RoundtripKind so the value stays UTC.
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    command.ExecuteNonQuery();
                }
                PrroDpsProfileRuntimeState state;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // COALESCE turns NULL optional text columns into empty strings so ReadState
                    // can call GetString on them. last_status_sync_at is left nullable and is
                    // checked with IsDBNull.
                    command.CommandText = @"
SELECT fiscal_profile_id,environment,endpoint_host,endpoint_port,shift_open,next_local_number,
       COALESCE(signer_public_key_id,''),COALESCE(last_dps_document_id,''),COALESCE(last_check_hash,''),
       last_status_sync_at,updated_at
FROM prro_dps_profile_state WHERE fiscal_profile_id=@profile;";
                    command.Parameters.AddWithValue("@profile", fiscalProfileId);
                    using (var reader = command.ExecuteReader())
                    {
                        // Stops here, rather than calling ReadState on an empty reader, when no
                        // row came back.
                        if (!reader.Read()) throw new InvalidOperationException("PRRO runtime state could not be created.");
                        state = ReadState(reader);
                    }
                }
                // The commit comes before the endpoint check, so the check works on the committed
                // row.
                transaction.Commit();
                ValidateLockedTestState(state);
                return state;
            }
        }

        /// <summary>
        /// Records the shift flag from a status reply and stamps last_status_sync_at. The profile
        /// id is not range-checked here; a missing row simply affects zero rows and throws below.
        /// </summary>
        public void UpdateStatusSnapshot(long fiscalProfileId, PrroDpsStatusResponse status)
        {
            if (status == null) throw new ArgumentNullException(nameof(status));
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE prro_dps_profile_state
SET shift_open=@open,last_status_sync_at=@now,updated_at=@now
WHERE fiscal_profile_id=@profile AND environment='TEST' AND endpoint_host=@host AND endpoint_port=@port;";
                // Only a true OpenShift stores 1; every other value stores 0.
                command.Parameters.AddWithValue("@open", status.OpenShift == true ? 1 : 0);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@profile", fiscalProfileId);
                command.Parameters.AddWithValue("@host", "cabinet.tax.gov.ua");
                command.Parameters.AddWithValue("@port", 9443);
                // Zero rows means no row for this profile or a row locked to another environment
                // or endpoint.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("PRRO TEST runtime state was not updated; endpoint lock mismatch.");
            }
        }

        /// <summary>
        /// Resets numbering to 1 for the new shift. Blank arguments are written as NULL and
        /// overwrite earlier values, unlike MarkDocumentAccepted, which keeps earlier values for
        /// blanks.
        /// </summary>
        public void MarkShiftOpened(long fiscalProfileId,string publicKeyId,string dpsDocumentId,string chainHashForNextDocument)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE prro_dps_profile_state
SET shift_open=1,next_local_number=1,signer_public_key_id=@key,last_dps_document_id=@dps,
    last_check_hash=@hash,updated_at=@now
WHERE fiscal_profile_id=@profile AND environment='TEST' AND endpoint_host=@host AND endpoint_port=@port;";
                // Only the key id is trimmed; the document id and hash are stored as given.
                command.Parameters.AddWithValue("@key",string.IsNullOrWhiteSpace(publicKeyId)?(object)DBNull.Value:publicKeyId.Trim());
                command.Parameters.AddWithValue("@dps",string.IsNullOrWhiteSpace(dpsDocumentId)?(object)DBNull.Value:dpsDocumentId);
                command.Parameters.AddWithValue("@hash",string.IsNullOrWhiteSpace(chainHashForNextDocument)?(object)DBNull.Value:chainHashForNextDocument);
                command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@profile",fiscalProfileId);
                command.Parameters.AddWithValue("@host","cabinet.tax.gov.ua");
                command.Parameters.AddWithValue("@port",9443);
                if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("PRRO TEST shift state was not updated.");
            }
        }

        /// <summary>
        /// Advances state after an accepted document; a negative localNumber is rejected.
        /// </summary>
        public void MarkDocumentAccepted(long fiscalProfileId,int localNumber,string dpsDocumentId,string chainHashForNextDocument,string publicKeyId)
        {
            if (localNumber<0) throw new ArgumentOutOfRangeException(nameof(localNumber));
            using (var connection=Database.OpenConnection())
            using (var command=connection.CreateCommand())
            {
                // next_local_number only moves forward. With 5 stored: local 7 gives 8, local 5
                // gives 6, and local 3 leaves 5. Each COALESCE keeps the stored value when the
                // matching argument was blank and so sent as NULL.
                command.CommandText=@"
UPDATE prro_dps_profile_state
SET next_local_number=CASE WHEN next_local_number<=@local THEN @local+1 ELSE next_local_number END,
    signer_public_key_id=COALESCE(@key,signer_public_key_id),
    last_dps_document_id=COALESCE(@dps,last_dps_document_id),
    last_check_hash=COALESCE(@hash,last_check_hash),updated_at=@now
WHERE fiscal_profile_id=@profile AND environment='TEST' AND endpoint_host=@host AND endpoint_port=@port;";
                command.Parameters.AddWithValue("@local",localNumber);
                command.Parameters.AddWithValue("@key",string.IsNullOrWhiteSpace(publicKeyId)?(object)DBNull.Value:publicKeyId.Trim());
                command.Parameters.AddWithValue("@dps",string.IsNullOrWhiteSpace(dpsDocumentId)?(object)DBNull.Value:dpsDocumentId);
                command.Parameters.AddWithValue("@hash",string.IsNullOrWhiteSpace(chainHashForNextDocument)?(object)DBNull.Value:chainHashForNextDocument);
                command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@profile",fiscalProfileId);
                command.Parameters.AddWithValue("@host","cabinet.tax.gov.ua");
                command.Parameters.AddWithValue("@port",9443);
                if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("PRRO TEST document state was not updated.");
            }
        }

        /// <summary>
        /// Replaces the signer key id; a blank or whitespace id clears it to NULL.
        /// </summary>
        public void SetSigner(long fiscalProfileId,string publicKeyId)
        {
            using (var connection=Database.OpenConnection())
            using (var command=connection.CreateCommand())
            {
                command.CommandText=@"
UPDATE prro_dps_profile_state
SET signer_public_key_id=@key,updated_at=@now
WHERE fiscal_profile_id=@profile AND environment='TEST' AND endpoint_host=@host AND endpoint_port=@port;";
                command.Parameters.AddWithValue("@key",string.IsNullOrWhiteSpace(publicKeyId)?(object)DBNull.Value:publicKeyId.Trim());
                command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@profile",fiscalProfileId);
                command.Parameters.AddWithValue("@host","cabinet.tax.gov.ua");
                command.Parameters.AddWithValue("@port",9443);
                if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("PRRO signer state was not updated; TEST endpoint lock mismatch.");
            }
        }

        /// <summary>
        /// Overwrites the previous-check hash with a value the server supplied.
        /// </summary>
        public void SetLastCheckHashFromServer(long fiscalProfileId,string exactUnsignedXmlSha256)
        {
            if (fiscalProfileId<=0) throw new ArgumentOutOfRangeException(nameof(fiscalProfileId));
            // Only the trimmed length of 64 is checked, not whether the characters are hex.
            if (string.IsNullOrWhiteSpace(exactUnsignedXmlSha256)||exactUnsignedXmlSha256.Trim().Length!=64)
                throw new ArgumentException("Expected a 64-character SHA-256 hex value.",nameof(exactUnsignedXmlSha256));
            using (var connection=Database.OpenConnection())
            using (var command=connection.CreateCommand())
            {
                command.CommandText=@"
UPDATE prro_dps_profile_state
SET last_check_hash=@hash,updated_at=@now
WHERE fiscal_profile_id=@profile AND environment='TEST' AND endpoint_host=@host AND endpoint_port=@port;";
                // The hash is stored trimmed and lowercased, so the same hex in upper or lower
                // case gives the same stored text.
                command.Parameters.AddWithValue("@hash",exactUnsignedXmlSha256.Trim().ToLowerInvariant());
                command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@profile",fiscalProfileId);
                command.Parameters.AddWithValue("@host","cabinet.tax.gov.ua");
                command.Parameters.AddWithValue("@port",9443);
                if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("PRRO TEST previous-check hash was not synchronized; endpoint lock mismatch.");
            }
        }

        /// <summary>
        /// Logs a new attempt as 'Prepared' and returns its row id, which the MarkExchange methods
        /// take as their key. A non-positive profile id or an attempt number below 1 is rejected.
        /// </summary>
        public long BeginExchange(long? jobId,long fiscalProfileId,int attemptNumber,string operationName,int? localNumber,string requestSha256,string signedSha256)
        {
            if (fiscalProfileId<=0) throw new ArgumentOutOfRangeException(nameof(fiscalProfileId));
            if (attemptNumber<1) throw new ArgumentOutOfRangeException(nameof(attemptNumber));
            using (var connection=Database.OpenConnection())
            using (var command=connection.CreateCommand())
            {
                command.CommandText=@"
INSERT INTO prro_dps_exchanges(
 job_id,fiscal_profile_id,attempt_number,operation_name,local_number,request_sha256,signed_sha256,
 delivery_state,created_at,updated_at)
VALUES(@job,@profile,@attempt,@operation,@local,@request,@signed,'Prepared',@now,@now);
SELECT last_insert_rowid();";
                // A missing job id or local number is stored as NULL, not zero.
                command.Parameters.AddWithValue("@job",jobId.HasValue?(object)jobId.Value:DBNull.Value);
                command.Parameters.AddWithValue("@profile",fiscalProfileId);
                command.Parameters.AddWithValue("@attempt",attemptNumber);
                // A null operation name is stored as an empty string, so ReadExchange can read
                // column 4 with GetString.
                command.Parameters.AddWithValue("@operation",operationName ?? string.Empty);
                command.Parameters.AddWithValue("@local",localNumber.HasValue?(object)localNumber.Value:DBNull.Value);
                command.Parameters.AddWithValue("@request",string.IsNullOrWhiteSpace(requestSha256)?(object)DBNull.Value:requestSha256);
                command.Parameters.AddWithValue("@signed",string.IsNullOrWhiteSpace(signedSha256)?(object)DBNull.Value:signedSha256);
                command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                return Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// UpdateExchange writes dps_id, the status code and the error every time, so this sets all
        /// three to NULL and leaves response_at as it was.
        /// </summary>
        public void MarkExchangeSending(long exchangeId)
        {
            UpdateExchange(exchangeId,"Sending",null,null,null,false);
        }

        /// <summary>
        /// Copies the reply's id, status code and error, and is the only caller that stamps
        /// response_at.
        /// </summary>
        public void MarkExchangeResponse(long exchangeId,PrroDpsCheckResponse response)
        {
            if (response==null) throw new ArgumentNullException(nameof(response));
            UpdateExchange(exchangeId,"Response",response.Id,response.StatusCode,response.ErrorMessage,true);
        }

        /// <summary>
        /// Keeps the error text but clears dps_id and the status code, and leaves response_at
        /// unchanged.
        /// </summary>
        public void MarkExchangeUnknown(long exchangeId,string error)
        {
            UpdateExchange(exchangeId,"Unknown",null,null,error,false);
        }

        /// <summary>
        /// Returns the attempt with the highest attempt_number, breaking ties by the highest id, or
        /// null when the job has no exchanges.
        /// </summary>
        public PrroDpsExchangeRecord GetLatestExchangeForJob(long jobId)
        {
            using (var connection=Database.OpenConnection())
            using (var command=connection.CreateCommand())
            {
                command.CommandText=@"
SELECT id,job_id,fiscal_profile_id,attempt_number,operation_name,local_number,
       COALESCE(request_sha256,''),COALESCE(signed_sha256,''),COALESCE(dps_id,''),dps_status_code,
       COALESCE(dps_error,''),delivery_state,created_at,updated_at,response_at
FROM prro_dps_exchanges WHERE job_id=@job ORDER BY attempt_number DESC,id DESC LIMIT 1;";
                command.Parameters.AddWithValue("@job",jobId);
                using (var reader=command.ExecuteReader()) return reader.Read()?ReadExchange(reader):null;
            }
        }

        /// <summary>
        /// Shared writer for the exchange state changes. The rows-affected count is not checked, so
        /// an unknown id changes nothing and raises no error.
        /// </summary>
        private static void UpdateExchange(long id,string state,string dpsId,int? dpsStatus,string error,bool responseAt)
        {
            using (var connection=Database.OpenConnection())
            using (var command=connection.CreateCommand())
            {
                var now=DateTime.UtcNow.ToString("o");
                // When @setResponse is 0, the CASE writes response_at back to itself, so an
                // earlier response time survives.
                command.CommandText=@"
UPDATE prro_dps_exchanges
SET delivery_state=@state,dps_id=@dpsId,dps_status_code=@status,dps_error=@error,
    updated_at=@now,response_at=CASE WHEN @setResponse=1 THEN @now ELSE response_at END
WHERE id=@id;";
                command.Parameters.AddWithValue("@state",state);
                // Blank text and a missing status go in as NULL, which GetLatestExchangeForJob's
                // COALESCE later turns back into empty strings.
                command.Parameters.AddWithValue("@dpsId",string.IsNullOrWhiteSpace(dpsId)?(object)DBNull.Value:dpsId);
                command.Parameters.AddWithValue("@status",dpsStatus.HasValue?(object)dpsStatus.Value:DBNull.Value);
                command.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?(object)DBNull.Value:error);
                command.Parameters.AddWithValue("@now",now);
                command.Parameters.AddWithValue("@setResponse",responseAt?1:0);
                command.Parameters.AddWithValue("@id",id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads by ordinal, so the field order must match the SELECT in GetOrCreateTestState.
        /// Columns 6 to 8 are safe for GetString because that query wraps them in COALESCE.
        /// </summary>
        private static PrroDpsProfileRuntimeState ReadState(SqliteDataReader reader)
        {
            return new PrroDpsProfileRuntimeState
            {
                FiscalProfileId=reader.GetInt64(0),
                Environment=reader.GetString(1),
                EndpointHost=reader.GetString(2),
                EndpointPort=reader.GetInt32(3),
                ShiftOpen=reader.GetInt32(4)!=0,
                NextLocalNumber=reader.GetInt32(5),
                SignerPublicKeyId=reader.GetString(6),
                LastDpsDocumentId=reader.GetString(7),
                LastCheckHash=reader.GetString(8),
                LastStatusSyncAt=reader.IsDBNull(9)?(DateTime?)null:DateTime.Parse(reader.GetString(9),null,DateTimeStyles.RoundtripKind),
                UpdatedAt=DateTime.Parse(reader.GetString(10),null,DateTimeStyles.RoundtripKind)
            };
        }

        /// <summary>
        /// Reads by ordinal in the column order of GetLatestExchangeForJob's SELECT. Job id, local
        /// number, status code and response time are the nullable columns checked with IsDBNull.
        /// </summary>
        private static PrroDpsExchangeRecord ReadExchange(SqliteDataReader reader)
        {
            return new PrroDpsExchangeRecord
            {
                Id=reader.GetInt64(0),
                JobId=reader.IsDBNull(1)?(long?)null:reader.GetInt64(1),
                FiscalProfileId=reader.GetInt64(2),
                AttemptNumber=reader.GetInt32(3),
                OperationName=reader.GetString(4),
                LocalNumber=reader.IsDBNull(5)?(int?)null:reader.GetInt32(5),
                RequestSha256=reader.GetString(6),
                SignedSha256=reader.GetString(7),
                DpsId=reader.GetString(8),
                DpsStatusCode=reader.IsDBNull(9)?(int?)null:reader.GetInt32(9),
                DpsError=reader.GetString(10),
                DeliveryState=reader.GetString(11),
                CreatedAt=DateTime.Parse(reader.GetString(12),null,DateTimeStyles.RoundtripKind),
                UpdatedAt=DateTime.Parse(reader.GetString(13),null,DateTimeStyles.RoundtripKind),
                ResponseAt=reader.IsDBNull(14)?(DateTime?)null:DateTime.Parse(reader.GetString(14),null,DateTimeStyles.RoundtripKind)
            };
        }

        /// <summary>
        /// Wraps the stored environment, host and port in a PrroDpsSettings and passes it to
        /// PrroDpsEndpointPolicy.ValidateTestOnly. The 20-second deadline only fills the settings
        /// object for that call.
        /// </summary>
        private static void ValidateLockedTestState(PrroDpsProfileRuntimeState state)
        {
            PrroDpsEndpointPolicy.ValidateTestOnly(new PrroDpsSettings
            {
                Environment = state.Environment,
                Host = state.EndpointHost,
                Port = state.EndpointPort,
                DeadlineSeconds = 20
            });
        }
    }
}

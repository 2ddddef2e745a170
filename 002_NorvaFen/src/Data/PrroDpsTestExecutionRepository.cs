/*
 * Keeps SQLite state for DPS TEST runs of OpenShift service jobs: a per-profile probe snapshot, an
 * attempt log that only grows, and status moves on rows of prro_native_service_jobs. Callers
 * record probes with SaveProbe and MarkOpenShiftObserved, and read them back through
 * GetProfileState, merged with the profile's name and number. A job is found with
 * GetPendingTestOpenShiftJob and then driven by the TryMark methods: first Preparing, then
 * Sending, then Done, Error or NeedsReview. Each status move is a conditional update, so false
 * means the job was not in an accepted source status. Every method opens its own connection.
 */
using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
namespace NorvaFen.Data
{
 public sealed class PrroDpsTestExecutionRepository
 {
  /// <summary>
  /// Idempotent DDL for the state and attempt tables, which the other public methods that use them
  /// call first, so it runs on every such call. The CHECK clauses accept only 0 or 1 in the flag
  /// columns, matching what Db(bool?) and pingSuccess?1:0 write.
  /// </summary>
  public void EnsureSchema()
  {
   using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand())
   { cmd.CommandText="\r\nCREATE TABLE IF NOT EXISTS prro_native_test_profile_state(\r\n fiscal_profile_id INTEGER PRIMARY KEY,\r\n store_id INTEGER NOT NULL,\r\n status_rro_code INTEGER NULL,\r\n remote_open_shift INTEGER NULL,\r\n remote_online INTEGER NULL,\r\n last_signer TEXT NULL,\r\n info_rro_code INTEGER NULL,\r\n last_check_code INTEGER NULL,\r\n ping_code INTEGER NULL,\r\n ping_success INTEGER NOT NULL DEFAULT 0,\r\n last_error TEXT NULL,\r\n last_probe_at TEXT NULL,\r\n last_open_shift_at TEXT NULL,\r\n updated_at TEXT NOT NULL,\r\n CHECK(remote_open_shift IS NULL OR remote_open_shift IN (0,1)),\r\n CHECK(remote_online IS NULL OR remote_online IN (0,1)),\r\n CHECK(ping_success IN (0,1))\r\n);\r\nCREATE INDEX IF NOT EXISTS ix_prro_native_test_state_store ON prro_native_test_profile_state(store_id,fiscal_profile_id);\r\nCREATE TABLE IF NOT EXISTS prro_native_test_service_attempts(\r\n id INTEGER PRIMARY KEY AUTOINCREMENT,\r\n service_job_id INTEGER NOT NULL,\r\n fiscal_profile_id INTEGER NOT NULL,\r\n phase TEXT NOT NULL,\r\n success INTEGER NOT NULL,\r\n dps_status_code INTEGER NULL,\r\n dps_id TEXT NULL,\r\n details TEXT NULL,\r\n created_at TEXT NOT NULL,\r\n CHECK(success IN (0,1))\r\n);\r\nCREATE INDEX IF NOT EXISTS ix_prro_native_test_attempt_job ON prro_native_test_service_attempts(service_job_id,id);\r\n";cmd.ExecuteNonQuery();}
  }
  /// <summary>
  /// Returns null when the profile is missing, belongs to another store or is not an NorvaFenPRRO
  /// profile. Returns a snapshot with only name and number when no probe state row exists yet.
  /// </summary>
  public PrroDpsTestProfileSnapshot GetProfileState(long storeId,long fiscalProfileId)
  { EnsureSchema(); string name=string.Empty,num=string.Empty; using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="SELECT name,COALESCE(fiscal_number,'') FROM fiscal_profiles WHERE id=@id AND store_id=@store AND provider_type='NorvaFenPRRO';";cmd.Parameters.AddWithValue("@id",fiscalProfileId);cmd.Parameters.AddWithValue("@store",storeId);using(var r=cmd.ExecuteReader()){if(!r.Read())return null;name=r.GetString(0);num=r.GetString(1);}}
   // The probe fields keep their defaults here, and this is what comes back when no state row
   // exists yet.
   var row=new PrroDpsTestProfileSnapshot{StoreId=storeId,FiscalProfileId=fiscalProfileId,FiscalProfileName=name,FiscalNumber=num};
   // Nullable columns go through ReadInt, ReadBool and ReadDate, so an unknown value stays null
   // rather than 0 or false. Signer and error read as empty strings because blank values were
   // stored as NULL. An unparsable updated_at becomes DateTime.MinValue.
   using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="SELECT status_rro_code,remote_open_shift,remote_online,COALESCE(last_signer,''),info_rro_code,last_check_code,ping_code,ping_success,COALESCE(last_error,''),last_probe_at,last_open_shift_at,updated_at\r\nFROM prro_native_test_profile_state WHERE fiscal_profile_id=@profile;";cmd.Parameters.AddWithValue("@profile",fiscalProfileId);using(var r=cmd.ExecuteReader()){if(!r.Read())return row;row.StatusRroCode=ReadInt(r,0);row.RemoteOpenShift=ReadBool(r,1);row.RemoteOnline=ReadBool(r,2);row.LastSigner=r.GetString(3);row.InfoRroCode=ReadInt(r,4);row.LastCheckCode=ReadInt(r,5);row.PingCode=ReadInt(r,6);row.PingSuccess=r.GetInt64(7)!=0;row.LastError=r.GetString(8);row.LastProbeAt=ReadDate(r,9);row.LastOpenShiftAt=ReadDate(r,10);row.UpdatedAt=ReadDate(r,11)??DateTime.MinValue;}}
   return row;
  }
  /// <summary>
  /// Upserts the full probe result for one profile. Every probe column is overwritten, including
  /// with NULL, so a code missing from this probe clears the previous one, while last_open_shift_at
  /// keeps the value MarkOpenShiftObserved set. last_probe_at and updated_at share one UTC
  /// round-trip timestamp. A blank or whitespace signer or error is stored as NULL, so " " reads
  /// back as "".
  /// </summary>
  public void SaveProbe(long storeId,long fiscalProfileId,int? statusCode,bool? remoteOpen,bool? remoteOnline,string lastSigner,int? infoCode,int? lastCheckCode,int? pingCode,bool pingSuccess,string error)
  { EnsureSchema(); string now=DateTime.UtcNow.ToString("o"); using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="INSERT INTO prro_native_test_profile_state(fiscal_profile_id,store_id,status_rro_code,remote_open_shift,remote_online,last_signer,info_rro_code,last_check_code,ping_code,ping_success,last_error,last_probe_at,updated_at)\r\nVALUES(@profile,@store,@status,@open,@online,@signer,@info,@last,@ping,@pingok,@error,@now,@now)\r\nON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,status_rro_code=excluded.status_rro_code,remote_open_shift=excluded.remote_open_shift,remote_online=excluded.remote_online,last_signer=excluded.last_signer,info_rro_code=excluded.info_rro_code,last_check_code=excluded.last_check_code,ping_code=excluded.ping_code,ping_success=excluded.ping_success,last_error=excluded.last_error,last_probe_at=excluded.last_probe_at,updated_at=excluded.updated_at;";cmd.Parameters.AddWithValue("@profile",fiscalProfileId);cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@status",Db(statusCode));cmd.Parameters.AddWithValue("@open",Db(remoteOpen));cmd.Parameters.AddWithValue("@online",Db(remoteOnline));cmd.Parameters.AddWithValue("@signer",string.IsNullOrWhiteSpace(lastSigner)?(object)DBNull.Value:lastSigner);cmd.Parameters.AddWithValue("@info",Db(infoCode));cmd.Parameters.AddWithValue("@last",Db(lastCheckCode));cmd.Parameters.AddWithValue("@ping",Db(pingCode));cmd.Parameters.AddWithValue("@pingok",pingSuccess?1:0);cmd.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?(object)DBNull.Value:error);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();}
  }
  /// <summary>
  /// Records only that an open shift was seen. On conflict it changes store_id, last_open_shift_at
  /// and updated_at and leaves the probe columns alone. A first insert sets ping_success to 0.
  /// </summary>
  public void MarkOpenShiftObserved(long storeId,long fiscalProfileId)
  { EnsureSchema(); string now=DateTime.UtcNow.ToString("o"); using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="INSERT INTO prro_native_test_profile_state(fiscal_profile_id,store_id,ping_success,last_open_shift_at,updated_at) VALUES(@profile,@store,0,@now,@now)\r\nON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,last_open_shift_at=excluded.last_open_shift_at,updated_at=excluded.updated_at;";cmd.Parameters.AddWithValue("@profile",fiscalProfileId);cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();}
  }
  /// <summary>
  /// Returns the lowest-id Pending OpenShift job for this store and profile that is not
  /// simulator-only, or null when none matches.
  /// </summary>
  public long? GetPendingTestOpenShiftJob(long storeId,long fiscalProfileId)
  {EnsureSchema();using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="SELECT id FROM prro_native_service_jobs WHERE store_id=@store AND fiscal_profile_id=@profile AND operation_type='OpenShift' AND status='Pending' AND simulator_only=0 ORDER BY id LIMIT 1;";cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@profile",fiscalProfileId);object value=cmd.ExecuteScalar();return value==null||value==DBNull.Value?null:(long?)Convert.ToInt64(value,CultureInfo.InvariantCulture);} }
  /// <summary>
  /// Returns null for an unknown id. A NULL last_error or last_transition_note reads as an empty
  /// string.
  /// </summary>
  public PrroNativeServiceJobRecord GetJob(long jobId)
  {EnsureSchema();using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="SELECT id,store_id,fiscal_profile_id,operation_type,idempotency_key,status,simulator_only,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,preparing_at,send_started_at,completed_at FROM prro_native_service_jobs WHERE id=@id;";cmd.Parameters.AddWithValue("@id",jobId);using(var r=cmd.ExecuteReader())return r.Read()?ReadJob(r):null;}}
  /// <summary>
  /// Only a Pending job can move to Preparing, and the move stamps preparing_at.
  /// </summary>
  public bool TryMarkPreparing(long jobId){return Transition(jobId,"Pending","Preparing","DPS TEST preflight started",null,false);}
  /// <summary>
  /// Only a Preparing job can move to Sending, and the move stamps send_started_at. Called on a job
  /// still in Pending, it returns false.
  /// </summary>
  public bool TryMarkSending(long jobId){return Transition(jobId,"Preparing","Sending","DPS TEST OpenShift transport handoff may start",null,false);}
  /// <summary>
  /// Terminal move that stamps completed_at. Because no error is passed, last_error is cleared to
  /// NULL.
  /// </summary>
  public bool TryMarkDone(long jobId,string note){return TransitionAny(jobId,new[]{"Preparing","Sending","NeedsReview"},"Done",note,null,true);}
  /// <summary>
  /// Terminal like TryMarkDone, but it stores the given error text with a fixed note.
  /// </summary>
  public bool TryMarkError(long jobId,string error){return TransitionAny(jobId,new[]{"Preparing","Sending","NeedsReview"},"Error","DPS TEST confirmed non-success",error,true);}
  /// <summary>
  /// Not terminal, so completed_at is left untouched. NeedsReview is a source status only for
  /// TryMarkDone and TryMarkError, so only those can move the job on.
  /// </summary>
  public bool TryMarkNeedsReview(long jobId,string error){return TransitionAny(jobId,new[]{"Preparing","Sending"},"NeedsReview","DPS TEST result is uncertain; blind retry forbidden",error,false);}
  /// <summary>
  /// Adds one row per call with no deduplication. A null phase is stored as an empty string to meet
  /// NOT NULL, and a blank dpsId or details is stored as NULL.
  /// </summary>
  public void LogAttempt(long jobId,long fiscalProfileId,string phase,bool success,int? statusCode,string dpsId,string details)
  { EnsureSchema(); using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){cmd.CommandText="INSERT INTO prro_native_test_service_attempts(service_job_id,fiscal_profile_id,phase,success,dps_status_code,dps_id,details,created_at) VALUES(@job,@profile,@phase,@success,@status,@dps,@details,@now);";cmd.Parameters.AddWithValue("@job",jobId);cmd.Parameters.AddWithValue("@profile",fiscalProfileId);cmd.Parameters.AddWithValue("@phase",phase??string.Empty);cmd.Parameters.AddWithValue("@success",success?1:0);cmd.Parameters.AddWithValue("@status",Db(statusCode));cmd.Parameters.AddWithValue("@dps",string.IsNullOrWhiteSpace(dpsId)?(object)DBNull.Value:dpsId);cmd.Parameters.AddWithValue("@details",string.IsNullOrWhiteSpace(details)?(object)DBNull.Value:details);cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();}}
  /// <summary>
  /// Compare-and-set on status: the WHERE clause matches only while the row is still in the from
  /// status and not simulator-only, so true means exactly one row changed. last_transition_note and
  /// last_error are overwritten on every move, and a blank error becomes NULL. The CASE expressions
  /// stamp the matching timestamp column and otherwise keep earlier stamps.
  /// </summary>
  private bool Transition(long id,string from,string to,string note,string error,bool completed)
  {using(var conn=Database.OpenConnection())using(var cmd=conn.CreateCommand()){string now=DateTime.UtcNow.ToString("o");cmd.CommandText="UPDATE prro_native_service_jobs SET status=@to,updated_at=@now,last_transition_note=@note,last_error=@error,preparing_at=CASE WHEN @to='Preparing' THEN @now ELSE preparing_at END,send_started_at=CASE WHEN @to='Sending' THEN @now ELSE send_started_at END,completed_at=CASE WHEN @completed=1 THEN @now ELSE completed_at END WHERE id=@id AND status=@from AND simulator_only=0;";cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@note",note??string.Empty);cmd.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?(object)DBNull.Value:error);cmd.Parameters.AddWithValue("@completed",completed?1:0);cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@from",from);return cmd.ExecuteNonQuery()==1;}}
  /// <summary>
  /// Tries each source status as a separate update and stops at the first that succeeds. For a job
  /// in Sending, TryMarkDone fails on Preparing and then succeeds on Sending. An empty array
  /// returns false.
  /// </summary>
  private bool TransitionAny(long id,string[] from,string to,string note,string error,bool completed){foreach(var item in from)if(Transition(id,item,to,note,error,completed))return true;return false;}
  /// <summary>
  /// Column indexes follow the SELECT order in GetJob. An unparsable created_at or updated_at
  /// becomes DateTime.MinValue.
  /// </summary>
  private static PrroNativeServiceJobRecord ReadJob(SqliteDataReader r){return new PrroNativeServiceJobRecord{Id=r.GetInt64(0),StoreId=r.GetInt64(1),FiscalProfileId=r.GetInt64(2),OperationType=r.GetString(3),IdempotencyKey=r.GetString(4),Status=r.GetString(5),SimulatorOnly=r.GetInt64(6)!=0,LastError=r.GetString(7),LastTransitionNote=r.GetString(8),CreatedAt=Parse(r.GetString(9)),UpdatedAt=Parse(r.GetString(10)),PreparingAt=ReadDate(r,11),SendStartedAt=ReadDate(r,12),CompletedAt=ReadDate(r,13)};}
  /// <summary>
  /// A null becomes DBNull so the parameter binds as SQL NULL.
  /// </summary>
  private static object Db(int? value){return value==null?(object)DBNull.Value:value.Value;}
  /// <summary>
  /// Booleans are written as 1 or 0 to satisfy the CHECK constraints.
  /// </summary>
  private static object Db(bool? value){return value==null?(object)DBNull.Value:(value.Value?1:0);}
  /// <summary>
  /// The column is read as a 64-bit integer, and a value outside the int range makes
  /// Convert.ToInt32 throw OverflowException.
  /// </summary>
  private static int? ReadInt(SqliteDataReader r,int i){return r.IsDBNull(i)?(int?)null:Convert.ToInt32(r.GetInt64(i),CultureInfo.InvariantCulture);}
  private static bool? ReadBool(SqliteDataReader r,int i){return r.IsDBNull(i)?(bool?)null:r.GetInt64(i)!=0;}
  private static DateTime? ReadDate(SqliteDataReader r,int i){return r.IsDBNull(i)?(DateTime?)null:Parse(r.GetString(i));}
  /// <summary>
  /// Round-trip parsing keeps the UTC kind of values written with ToString("o"). Unparsable text
  /// becomes DateTime.MinValue instead of throwing.
  /// </summary>
  private static DateTime Parse(string value){DateTime result;return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out result)?result:DateTime.MinValue;}
 }
}

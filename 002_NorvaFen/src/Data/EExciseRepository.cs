/*
 * Keeps the excise integration's state in SQLite: one settings row (singleton_id=1), a cache of
 * remote entities keyed by family, parent id and key, bindings from local records to remote ids,
 * and a log of sync runs. BeginSync opens a run. CommitFoundationSync then validates a fetched
 * snapshot, replaces the cached families, rewrites settings and closes the run inside one write
 * transaction; FinishSync closes a run without a snapshot. SaveSelection and SaveBinding only
 * accept ids already present in the cache, so a successful sync has to come first. Most settings
 * writes force remote_writes_enabled back to 0. Read acceptance moves between a pass status and a
 * blocked status, depending on a 12-character token fingerprint.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Data
{
    /// <summary>
    /// Each public method opens its own connection through Database.OpenConnection. Only the
    /// cache-replacement and commit paths group several statements under one write transaction.
    /// </summary>
    public sealed class EExciseRepository
    {
        /// <summary>
        /// Written into contract_sha256 by SaveSelection, RecordReadSuccess, CommitFoundationSync
        /// and BeginSync, so each of those stamps the same value on the row it writes.
        /// </summary>
        private const string ContractHash = "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed";
        /// <summary>
        /// The seven cache families accepted by DemandFamily. The comparison is ordinal, so a
        /// family name must match in case exactly.
        /// </summary>
        private static readonly HashSet<string> Families = new HashSet<string>(new[] { "EconomicOperator", "Object", "EoDictionary", "AedType", "AedStatus", "ObjectType", "Counterparty" }, StringComparer.Ordinal);

        /// <summary>
        /// Reads the single settings row. Columns 0, 3 and 8 go through GetString, so a NULL in
        /// them throws; the rest go through Text or Date and become null. A nonzero
        /// remote_writes_enabled maps to true.
        /// </summary>
        public EExciseSettings GetSettings()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT environment,selected_economic_operator_xtrace_id,selected_object_xtrace_id,\r\ncontract_sha256,last_api_version,last_successful_read_at,last_error_code,remote_writes_enabled,\r\nread_sandbox_status,accepted_token_fingerprint\r\nFROM eexcise_settings WHERE singleton_id=1;";
                using (var reader = command.ExecuteReader())
                {
                    // A missing singleton row means the schema was never initialised, and every
                    // caller of GetSettings fails here.
                    if (!reader.Read()) throw new InvalidOperationException("Схему еАкциз не ініціалізовано.");
                    return new EExciseSettings
                    {
                        Environment = reader.GetString(0),
                        SelectedEconomicOperatorId = Text(reader, 1),
                        SelectedObjectId = Text(reader, 2),
                        ContractSha256 = reader.GetString(3),
                        LastApiVersion = Text(reader, 4),
                        LastSuccessfulReadUtc = Date(reader, 5),
                        LastErrorCode = Text(reader, 6),
                        RemoteWritesEnabled = reader.GetInt64(7) != 0,
                        ReadSandboxStatus = reader.GetString(8),
                        AcceptedTokenFingerprint = Text(reader, 9)
                    };
                }
            }
        }
        /// <summary>
        /// Blank ids become null. An object without an operator is rejected: for example, a blank
        /// operator with a set object throws before any query runs. Each id that is set must
        /// already be cached, the operator under the empty parent and the object under that
        /// operator. Passing both blank clears the selection with no cache check. The update also
        /// resets environment to Sandbox, restamps the contract hash and turns remote writes off.
        /// </summary>
        public void SaveSelection(string economicOperatorId, string objectId)
        {
            var eo = NullGuid(economicOperatorId, "Економічний оператор"); var obj = NullGuid(objectId, "Об'єкт ЕО");
            if (obj != null && eo == null) throw new InvalidOperationException("Для об'єкта потрібно вибрати економічного оператора.");
            // DemandCached lowercases both parent and key, matching how cached keys are stored, so
            // a difference in case alone does not fail the check.
            if (eo != null) DemandCached("EconomicOperator", string.Empty, eo);
            if (obj != null) DemandCached("Object", eo, obj);
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE eexcise_settings SET selected_economic_operator_xtrace_id=@eo,\r\nselected_object_xtrace_id=@obj,environment='Sandbox',contract_sha256=@contract,remote_writes_enabled=0,updated_at=@now\r\nWHERE singleton_id=1;";
                command.Parameters.AddWithValue("@eo", Db(eo)); command.Parameters.AddWithValue("@obj", Db(obj));
                command.Parameters.AddWithValue("@contract", ContractHash);
                command.Parameters.AddWithValue("@now", Now()); command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records a successful read and clears last_error_code. Acceptance is updated only when
        /// the normalised fingerprint is exactly 12 characters long. Otherwise the CASE expressions
        /// keep the stored status and fingerprint, so a short or blank fingerprint does not revoke
        /// an earlier acceptance. Only the length is checked here.
        /// </summary>
        public void RecordReadSuccess(string apiVersion, string acceptedTokenFingerprint)
        {
            var fingerprint=(acceptedTokenFingerprint??string.Empty).Trim().ToLowerInvariant();
            // For example, " ABCDEF012345 " becomes "abcdef012345", which has 12 characters and
            // passes. "abc" does not pass and leaves acceptance unchanged.
            bool passed=fingerprint.Length==12;
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE eexcise_settings SET last_api_version=@version,last_successful_read_at=@now,\r\nlast_error_code=NULL,contract_sha256=@contract,remote_writes_enabled=0,\r\nread_sandbox_status=CASE WHEN @passed=1 THEN 'EEXCISE_READ_SANDBOX_PASS' ELSE read_sandbox_status END,\r\naccepted_token_fingerprint=CASE WHEN @passed=1 THEN @fingerprint ELSE accepted_token_fingerprint END,\r\nupdated_at=@now WHERE singleton_id=1;";
                command.Parameters.AddWithValue("@version", Db(apiVersion)); command.Parameters.AddWithValue("@contract", ContractHash);
                command.Parameters.AddWithValue("@passed", passed?1:0);
                command.Parameters.AddWithValue("@fingerprint", passed?(object)fingerprint:DBNull.Value);
                command.Parameters.AddWithValue("@now", Now()); command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Blocks read acceptance and forgets the accepted fingerprint. It leaves last_error_code,
        /// last_api_version and remote_writes_enabled as they are.
        /// </summary>
        public void ResetReadAcceptance()
        {
            using (var connection = Database.OpenConnection()) using (var command=connection.CreateCommand())
            {
                command.CommandText="UPDATE eexcise_settings SET read_sandbox_status='BLOCKED_BY_FRESH_SANDBOX_TOKEN',\r\naccepted_token_fingerprint=NULL,updated_at=@now WHERE singleton_id=1;";
                command.Parameters.AddWithValue("@now",Now()); command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// A null code becomes READ_FAILED. Whitespace-only input trims to an empty string, which
        /// is stored as is rather than as NULL because it does not pass through Db. Codes longer
        /// than 80 characters keep only their first 80. The failure also blocks read acceptance and
        /// turns remote writes off.
        /// </summary>
        public void RecordReadFailure(string errorCode)
        {
            string code = (errorCode ?? "READ_FAILED").Trim(); if (code.Length > 80) code = code.Substring(0, 80);
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE eexcise_settings SET last_error_code=@code,remote_writes_enabled=0,\r\nread_sandbox_status='BLOCKED_BY_FRESH_SANDBOX_TOKEN',accepted_token_fingerprint=NULL,\r\nupdated_at=@now WHERE singleton_id=1;";
                command.Parameters.AddWithValue("@code", code); command.Parameters.AddWithValue("@now", Now()); command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces one family's rows under one parent. A null source becomes an empty list, which
        /// deletes the group and inserts nothing. Validation runs before any connection is opened,
        /// so a bad batch leaves the cache untouched. The delete and the inserts commit together.
        /// </summary>
        public void ReplaceRemoteEntities(string family, string parentRemoteId, IEnumerable<EExciseRemoteEntity> source)
        {
            DemandFamily(family);
            string parent = (parentRemoteId ?? string.Empty).Trim().ToLowerInvariant();
            var rows = (source ?? Enumerable.Empty<EExciseRemoteEntity>()).ToList(); ValidateRemoteRows(rows);
            using (var connection = Database.OpenConnection()) using (var transaction = Database.BeginWriteTransaction(connection))
            { ReplaceRemoteEntities(connection, transaction, family, parent, rows, Now()); transaction.Commit(); }
        }
        /// <summary>
        /// Groups rows by their trimmed key, ignoring case. A null row or a blank key yields an
        /// empty key and is rejected. Two keys that differ only in case or padding, such as "AB"
        /// and " ab", are rejected as duplicates, which matches the lowercased stored form. An
        /// empty list passes.
        /// </summary>
        private static void ValidateRemoteRows(List<EExciseRemoteEntity> rows)
        {
            if (rows.GroupBy(x => (x?.RemoteKey ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Key) || x.Count() != 1) != null) throw new InvalidOperationException("Некоректний або дубльований ключ кешу еАкциз.");
        }
        /// <summary>
        /// Deletes every row for the family and parent pair and then inserts each row. It runs in
        /// the caller's transaction, so the replacement takes effect only when that transaction
        /// commits. Keys are stored trimmed and lowercased; blank code, name and status become NULL
        /// through Db.
        /// </summary>
        private static void ReplaceRemoteEntities(SqliteConnection connection, SqliteTransaction transaction, string family, string parent,
            List<EExciseRemoteEntity> rows, string now)
        {
            using (var delete=connection.CreateCommand()) { delete.Transaction=transaction; delete.CommandText="DELETE FROM eexcise_remote_entities WHERE family=@family AND parent_remote_id=@parent;"; delete.Parameters.AddWithValue("@family",family); delete.Parameters.AddWithValue("@parent",parent); delete.ExecuteNonQuery(); }
            foreach (var row in rows) using (var insert = connection.CreateCommand()) { insert.Transaction = transaction; insert.CommandText = "INSERT INTO eexcise_remote_entities(\r\nfamily,parent_remote_id,remote_key,code,display_name,status,source_sha256,last_seen_at)\r\nVALUES(@family,@parent,@key,@code,@name,@status,@hash,@now);";
                insert.Parameters.AddWithValue("@family",family); insert.Parameters.AddWithValue("@parent",parent); insert.Parameters.AddWithValue("@key",row.RemoteKey.Trim().ToLowerInvariant());
                insert.Parameters.AddWithValue("@code",Db(row.Code)); insert.Parameters.AddWithValue("@name",Db(row.DisplayName)); insert.Parameters.AddWithValue("@status",Db(row.Status));
                insert.Parameters.AddWithValue("@hash",string.IsNullOrWhiteSpace(row.SourceSha256)?EExciseContract.Sha256Hex(string.Join("\u001F",family,parent,row.RemoteKey,row.Code,row.DisplayName,row.Status)):row.SourceSha256.Trim().ToLowerInvariant());
                insert.Parameters.AddWithValue("@now",now); insert.ExecuteNonQuery(); }
        }
        /// <summary>
        /// Runs every check and builds every row before opening the connection. It then replaces
        /// the cache, rewrites settings and marks the run Done in one transaction. Any exception
        /// before Commit disposes the transaction uncommitted, which rolls the work back and leaves
        /// the run row in Running for the caller to close.
        /// </summary>
        public void CommitFoundationSync(string runUid, EExciseSyncSnapshot snapshot, string selectedObjectId, string acceptedTokenFingerprint)
        {
            // Refuses to commit while remote writes are enabled or while any outbox row could
            // still send.
            AssertRemoteWritesLocked();
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Only snapshot version 1.1.0 is accepted, compared without regard to case. Any other
            // version throws CONTRACT_VERSION_CHANGED.
            if (!string.Equals(snapshot.ApiVersion, "1.1.0", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("CONTRACT_VERSION_CHANGED");
            var eo = NullGuid(snapshot.SelectedEconomicOperatorId, "Економічний оператор"); var obj = NullGuid(selectedObjectId, "Об'єкт ЕО");
            // With an operator selected, the snapshot must list that operator and carry successful
            // details. If the details carry an Id, it must equal the selected operator; a blank
            // details Id is tolerated.
            if (eo != null) { if (!snapshot.EconomicOperators.Any(x => string.Equals(x.Id, eo, StringComparison.OrdinalIgnoreCase)) || snapshot.OperatorDetails == null || !snapshot.OperatorDetails.Success || (!string.IsNullOrWhiteSpace(snapshot.OperatorDetails.Id) && !string.Equals(snapshot.OperatorDetails.Id, eo, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("EO_DETAILS_ID_MISMATCH"); }
            // A selected object needs a selected operator and must appear in the snapshot's object
            // list.
            if (obj != null) { if (eo == null || !snapshot.Objects.Any(x => string.Equals(x.Id, obj, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("SELECTED_OBJECT_NOT_AVAILABLE"); }
            // Without an operator, the snapshot must carry no objects, directory items or
            // counterparties, since they would have no parent to be cached under.
            if (eo == null && (snapshot.Objects.Count != 0 || snapshot.DirectoryItems.Count != 0 || snapshot.Counterparties.Count != 0)) throw new InvalidOperationException("SELECTED_EO_NOT_AVAILABLE");
            // All seven families are always present, even when empty, so that replacement also
            // clears stale rows for a family that came back empty. Operator status stores StateId
            // as an invariant-culture string, which GetCachedEconomicOperators reads back with
            // ParseInt.
            var groups = new Dictionary<string,List<EExciseRemoteEntity>>(StringComparer.Ordinal){
                {"EconomicOperator",snapshot.EconomicOperators.Select(x=>new EExciseRemoteEntity{RemoteKey=x.Id,Code=x.Code,DisplayName=x.Name,Status=x.StateId.ToString(CultureInfo.InvariantCulture),SourceSha256=EExciseContract.Sha256Hex(string.Join("\u001F",x.Id,x.Code,x.Name,x.TaxId,x.StateId))}).ToList()},
                {"Object",snapshot.Objects.Select(x=>new EExciseRemoteEntity{RemoteKey=x.Id,Code=x.ObjectCode,DisplayName=x.Address,Status=x.ObjectType,SourceSha256=EExciseContract.Sha256Hex(string.Join("\u001F",x.Id,x.ObjectCode,x.ObjectType,x.Address,x.EconomicOperatorCode))}).ToList()},
                {"Counterparty",snapshot.Counterparties.Select(x=>new EExciseRemoteEntity{RemoteKey=x.Id,DisplayName=x.Name,SourceSha256=EExciseContract.Sha256Hex(string.Join("\u001F",x.Id,x.Name))}).ToList()},
                {"EoDictionary",new List<EExciseRemoteEntity>()},{"AedType",new List<EExciseRemoteEntity>()},{"AedStatus",new List<EExciseRemoteEntity>()},{"ObjectType",new List<EExciseRemoteEntity>()}};
            // The text before the first colon names the family. For example, "AedType:3" goes to
            // AedType and is stored as "aedtype:3". An Id such as ":3" or "3" has no prefix
            // (separator is 0 or -1), gives an empty family and throws UNKNOWN_DIRECTORY_FAMILY.
            foreach (var item in snapshot.DirectoryItems){ int separator=(item.Id??string.Empty).IndexOf(':'); string family= separator>0?item.Id.Substring(0,separator):string.Empty;
                if (family!="EoDictionary"&&family!="AedType"&&family!="AedStatus"&&family!="ObjectType") throw new InvalidOperationException("UNKNOWN_DIRECTORY_FAMILY");
                var rows=groups[family]; rows.Add(new EExciseRemoteEntity{RemoteKey=item.Id,Code=item.Code,DisplayName=item.Name,Status=item.IsActive?"Active":"Inactive",SourceSha256=EExciseContract.Sha256Hex(string.Join("\u001F",item.Id,item.Code,item.Name,item.IsActive))}); }
            // Every group is checked for blank and duplicate keys before the transaction starts.
            foreach (var rows in groups.Values) ValidateRemoteRows(rows);
            // Acceptance needs an operator and exactly 12 lowercase hex characters. "0123456789ab"
            // passes and "0123456789ag" fails. A failure here writes the blocked status and a NULL
            // fingerprint instead of keeping the old ones.
            string fingerprint=(acceptedTokenFingerprint??string.Empty).Trim().ToLowerInvariant(); bool pass=eo!=null&&fingerprint.Length==12&&fingerprint.All(x=>x>='0'&&x<='9'||(x>='a'&&x<='f'));
            string now=Now(); using (var connection=Database.OpenConnection()) using (var transaction=Database.BeginWriteTransaction(connection)) {
                // Operators are always cached under the empty parent and the other families under
                // the selected operator. Without an operator, only the operator group is replaced
                // and the other families' cached rows stay as they were.
                foreach(var group in groups) if(group.Key=="EconomicOperator"||eo!=null) ReplaceRemoteEntities(connection,transaction,group.Key,group.Key=="EconomicOperator"?string.Empty:eo,group.Value,now);
                // The update must touch exactly one row. If the settings row is missing, the throw
                // discards the cache replacement as well.
                using(var settings=connection.CreateCommand()){ settings.Transaction=transaction; settings.CommandText="UPDATE eexcise_settings SET selected_economic_operator_xtrace_id=@eo,\r\nselected_object_xtrace_id=@obj,last_api_version=@version,last_successful_read_at=@now,last_error_code=NULL,\r\nenvironment='Sandbox',contract_sha256=@contract,remote_writes_enabled=0,\r\nread_sandbox_status=@status,accepted_token_fingerprint=@fingerprint,updated_at=@now WHERE singleton_id=1;";
                    settings.Parameters.AddWithValue("@eo",Db(eo)); settings.Parameters.AddWithValue("@obj",Db(obj)); settings.Parameters.AddWithValue("@version",snapshot.ApiVersion); settings.Parameters.AddWithValue("@now",now); settings.Parameters.AddWithValue("@contract",ContractHash);
                    settings.Parameters.AddWithValue("@status",pass?"EEXCISE_READ_SANDBOX_PASS":"BLOCKED_BY_FRESH_SANDBOX_TOKEN"); settings.Parameters.AddWithValue("@fingerprint",pass?(object)fingerprint:DBNull.Value); if(settings.ExecuteNonQuery()!=1) throw new InvalidOperationException("Схему еАкциз не ініціалізовано.") ; }
                // Closes the run inside the same transaction. An unknown or already closed run
                // throws there and undoes the whole commit.
                FinishSync(connection,transaction,runUid,"Done",snapshot,null); transaction.Commit(); }
        }
        /// <summary>
        /// Reads back the operators cached under the empty parent. Ids come back as the lowercased
        /// stored keys. A blank or non-numeric status gives a StateId of 0.
        /// </summary>
        public List<EExciseEconomicOperator> GetCachedEconomicOperators()
        {
            var rows = new List<EExciseEconomicOperator>();
            using (var connection=Database.OpenConnection()) using (var command=connection.CreateCommand())
            {
                command.CommandText="SELECT remote_key,code,display_name,status FROM eexcise_remote_entities\r\nWHERE family='EconomicOperator' AND parent_remote_id='' ORDER BY display_name,code,remote_key;";
                using (var reader=command.ExecuteReader()) while(reader.Read()) rows.Add(new EExciseEconomicOperator{Id=reader.GetString(0),Code=Text(reader,1),Name=Text(reader,2),StateId=ParseInt(Text(reader,3))});
            }
            return rows;
        }
        /// <summary>
        /// A blank operator id returns an empty list without querying. Object type, code and
        /// address are read from the status, code and display-name columns written at commit.
        /// </summary>
        public List<EExciseObject> GetCachedObjects(string economicOperatorId)
        {
            var rows = new List<EExciseObject>(); string eo=NullGuid(economicOperatorId,"Економічний оператор"); if(eo==null) return rows;
            using (var connection=Database.OpenConnection()) using (var command=connection.CreateCommand())
            {
                command.CommandText="SELECT remote_key,code,display_name,status FROM eexcise_remote_entities\r\nWHERE family='Object' AND parent_remote_id=@parent ORDER BY code,display_name,remote_key;";
                command.Parameters.AddWithValue("@parent",eo);
                using (var reader=command.ExecuteReader()) while(reader.Read()) rows.Add(new EExciseObject{Id=reader.GetString(0),ObjectCode=Text(reader,1),Address=Text(reader,2),ObjectType=Text(reader,3)});
            }
            return rows;
        }
        /// <summary>
        /// Only the AedType and AedStatus families are allowed. The list always starts with an
        /// all-documents entry that has no code set. A blank operator returns only that entry.
        /// </summary>
        public List<EExciseDocumentFilterChoice> GetDocumentFilterChoices(string family, string economicOperatorId)
        {
            if(family!="AedType"&&family!="AedStatus") throw new ArgumentException("Дозволені лише довідники АЕД.",nameof(family));
            var rows=new List<EExciseDocumentFilterChoice>{new EExciseDocumentFilterChoice{Name="Усі"}}; string eo=NullGuid(economicOperatorId,"Економічний оператор"); if(eo==null) return rows;
            var seen=new HashSet<int>(); using(var connection=Database.OpenConnection()) using(var command=connection.CreateCommand()){
                command.CommandText="SELECT remote_key,display_name FROM eexcise_remote_entities WHERE family=@family AND parent_remote_id=@parent ORDER BY display_name,remote_key;"; command.Parameters.AddWithValue("@family",family); command.Parameters.AddWithValue("@parent",eo);
                // Each key splits on colons. Its prefix must equal the family ignoring case, and
                // its second part must parse as plain digits (NumberStyles.None, so no sign or
                // spaces) to a positive number. For example, "aedstatus:7" named Closed becomes
                // "Closed (7)", and "aedstatus:0" is skipped. When a code repeats, only the first
                // row in display-name order is kept.
                using(var reader=command.ExecuteReader()) while(reader.Read()){ var parts=reader.GetString(0).Split(':'); int code; if(parts.Length>=2&&string.Equals(parts[0],family,StringComparison.OrdinalIgnoreCase)&&int.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out code)&&code>0&&seen.Add(code))rows.Add(new EExciseDocumentFilterChoice{Code=code,Name=(Text(reader,1)??"Код")+" ("+code+")"}); }
            }
            return rows;
        }
        /// <summary>
        /// Lists the local records that can be bound. Active legal entities and enabled fiscal
        /// profiles map to EconomicOperator; all stores and active warehouses map to Object. ORDER
        /// BY 4,1,3 sorts by remote type, then binding type, then label.
        /// </summary>
        public List<EExciseLocalBindingOption> GetLocalBindingOptions()
        {
            var rows = new List<EExciseLocalBindingOption>();
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "\r\nSELECT 'LegalEntity',id,'Юрособа · '||name,'EconomicOperator' FROM legal_entities WHERE is_active=1\r\nUNION ALL SELECT 'FiscalProfile',id,'Фіскальний профіль · '||name,'EconomicOperator' FROM fiscal_profiles WHERE is_enabled=1\r\nUNION ALL SELECT 'Store',id,'Магазин · '||name,'Object' FROM stores\r\nUNION ALL SELECT 'Warehouse',id,'Склад · '||name,'Object' FROM warehouses WHERE is_active=1\r\nORDER BY 4,1,3;";
                using (var reader = command.ExecuteReader()) while (reader.Read()) rows.Add(new EExciseLocalBindingOption { BindingType = reader.GetString(0), LocalId = reader.GetInt64(1), DisplayName = reader.GetString(2), RemoteEntityType = reader.GetString(3) });
            }
            return rows;
        }
        /// <summary>
        /// The binding type must match its remote type, and the local row must exist. The remote id
        /// must be a valid value for EExciseContract.GuidValue; a blank id is not turned into null
        /// here. Operator bindings require the operator to be cached. Object bindings require a
        /// selected operator and the object cached under it.
        /// </summary>
        public void SaveBinding(EExciseLocalBindingOption local,string xtraceId,long? updatedBy)
        {
            if(local==null||local.LocalId<=0) throw new InvalidOperationException("Виберіть локальний об'єкт NorvaFen.");
            // LegalEntity and FiscalProfile map to EconomicOperator, and Store and Warehouse map
            // to Object. Any other binding type yields null and is rejected on the next line.
            string expectedType=local.BindingType=="LegalEntity"||local.BindingType=="FiscalProfile"?"EconomicOperator":local.BindingType=="Store"||local.BindingType=="Warehouse"?"Object":null;
            if(expectedType==null||!string.Equals(expectedType,local.RemoteEntityType,StringComparison.Ordinal)) throw new InvalidOperationException("Некоректний тип відповідності еАкциз.");
            DemandLocalEntity(local.BindingType,local.LocalId); string id=EExciseContract.GuidValue(xtraceId,expectedType=="EconomicOperator"?"Економічний оператор":"Об'єкт ЕО");
            if(expectedType=="EconomicOperator") DemandCached("EconomicOperator",string.Empty,id);
            else { var settings=GetSettings(); if(string.IsNullOrWhiteSpace(settings.SelectedEconomicOperatorId)) throw new InvalidOperationException("Спочатку виберіть економічного оператора."); DemandCached("Object",settings.SelectedEconomicOperatorId,id); }
            using(var connection=Database.OpenConnection()) using(var command=connection.CreateCommand()){
                // The upsert keys on binding_type and local_id, so each local record has at most
                // one binding, and saving it again overwrites the remote id and the audit columns.
                command.CommandText="INSERT INTO eexcise_entity_bindings(binding_type,local_id,remote_entity_type,xtrace_id,updated_by,updated_at)\r\nVALUES(@type,@id,@remoteType,@xtrace,@user,@now)\r\nON CONFLICT(binding_type,local_id) DO UPDATE SET remote_entity_type=excluded.remote_entity_type,\r\nxtrace_id=excluded.xtrace_id,updated_by=excluded.updated_by,updated_at=excluded.updated_at;";
                command.Parameters.AddWithValue("@type",local.BindingType);command.Parameters.AddWithValue("@id",local.LocalId);command.Parameters.AddWithValue("@remoteType",expectedType);command.Parameters.AddWithValue("@xtrace",id);
                command.Parameters.AddWithValue("@user",updatedBy.HasValue?(object)updatedBy.Value:DBNull.Value);command.Parameters.AddWithValue("@now",Now());command.ExecuteNonQuery();}
        }
        /// <summary>
        /// Runs one query on its own connection for each local option. Options with no binding row
        /// are left out, and so are bindings whose local record no longer appears in
        /// GetLocalBindingOptions.
        /// </summary>
        public List<EExciseEntityBinding> GetBindings()
        {
            var bindings = new List<EExciseEntityBinding>();
            foreach (var local in GetLocalBindingOptions())
            {
                using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
                {
                    // The join matches on family and key but not on parent, so a key cached under
                    // several parents can match several rows. Ordering by last_seen_at descending
                    // with LIMIT 1 picks the most recently seen one. A missing cache row leaves
                    // the remote name null.
                    command.CommandText = "SELECT b.xtrace_id,b.updated_at,r.display_name FROM eexcise_entity_bindings b\r\nLEFT JOIN eexcise_remote_entities r ON r.family=b.remote_entity_type AND r.remote_key=b.xtrace_id\r\nWHERE b.binding_type=@type AND b.local_id=@id ORDER BY r.last_seen_at DESC LIMIT 1;";
                    command.Parameters.AddWithValue("@type",local.BindingType); command.Parameters.AddWithValue("@id",local.LocalId);
                    using (var reader = command.ExecuteReader()) if (reader.Read()) bindings.Add(new EExciseEntityBinding { BindingType = local.BindingType, LocalId = local.LocalId, LocalDisplayName = local.DisplayName, RemoteEntityType = local.RemoteEntityType, XTraceId = reader.GetString(0), UpdatedAtUtc = ParseDate(reader.GetString(1)), RemoteDisplayName = Text(reader, 2) });
                }
            }
            return bindings;
        }
        /// <summary>
        /// Opens a run in state Running and returns its hyphenated GUID. That id is later passed to
        /// FinishSync or CommitFoundationSync. A blank operator id is stored as NULL.
        /// </summary>
        public string BeginSync(string economicOperatorId)
        {
            string uid=Guid.NewGuid().ToString("D");
            using(var connection=Database.OpenConnection())using(var command=connection.CreateCommand())
            { command.CommandText="INSERT INTO eexcise_sync_runs(run_uid,environment,contract_sha256,\r\neconomic_operator_xtrace_id,state,started_at) VALUES(@uid,'Sandbox',@contract,@eo,'Running',@now);";
            command.Parameters.AddWithValue("@uid",uid);command.Parameters.AddWithValue("@contract",ContractHash);command.Parameters.AddWithValue("@eo",Db(NullGuid(economicOperatorId,"Економічний оператор")));command.Parameters.AddWithValue("@now",Now());command.ExecuteNonQuery(); }
            return uid;
        }
        /// <summary>
        /// Only Done, Failed or Cancelled are accepted. The update runs without a transaction.
        /// </summary>
        public void FinishSync(string runUid,string state,EExciseSyncSnapshot snapshot,string errorCode)
        {
            if(state!="Done"&&state!="Failed"&&state!="Cancelled") throw new InvalidOperationException("Некоректний стан синхронізації еАкциз.");
            using(var connection=Database.OpenConnection()) FinishSync(connection,null,runUid,state,snapshot,errorCode);
        }
        /// <summary>
        /// The WHERE clause only updates a run still in Running, so a run can be closed once. A
        /// second close or an unknown id changes no rows and throws. Missing snapshot parts count
        /// as 0; for example, a failure with a null snapshot records zero counts and a NULL
        /// version.
        /// </summary>
        private static void FinishSync(SqliteConnection connection, SqliteTransaction transaction, string runUid, string state, EExciseSyncSnapshot snapshot, string errorCode)
        {
            using(var command=connection.CreateCommand()){ command.Transaction=transaction; command.CommandText="UPDATE eexcise_sync_runs SET state=@state,operators_count=@operators,\r\nobjects_count=@objects,directories_count=@directories,counterparties_count=@counterparties,\r\npermissions_count=@permissions,api_version=@version,error_code=@error,finished_at=@now\r\nWHERE run_uid=@uid AND state='Running';";
                command.Parameters.AddWithValue("@state",state); command.Parameters.AddWithValue("@operators",snapshot?.EconomicOperators?.Count??0); command.Parameters.AddWithValue("@objects",snapshot?.Objects?.Count??0);
                command.Parameters.AddWithValue("@directories",snapshot?.DirectoryItems?.Count??0); command.Parameters.AddWithValue("@counterparties",snapshot?.Counterparties?.Count??0); command.Parameters.AddWithValue("@permissions",snapshot?.Permissions?.Count??0);
                command.Parameters.AddWithValue("@version",Db(snapshot?.ApiVersion)); command.Parameters.AddWithValue("@error",Db(errorCode)); command.Parameters.AddWithValue("@now",Now()); command.Parameters.AddWithValue("@uid",runUid);
                if(command.ExecuteNonQuery()!=1) throw new InvalidOperationException("Не вдалося завершити журнал синхронізації еАкциз."); }
        }

        /// <summary>
        /// The reported status is recomputed here, and a stored pass is not enough. The token must
        /// be configured, and the current fingerprint must be 12 characters and equal the accepted
        /// one, ignoring case. A replaced token therefore reports blocked without any write. Each
        /// count opens its own connection.
        /// </summary>
        public EExciseDiagnosticsSnapshot GetDiagnostics(bool tokenConfigured, string tokenFingerprint)
        {
            var settings = GetSettings();
            string currentFingerprint=(tokenFingerprint??string.Empty).Trim().ToLowerInvariant();
            // For example, a stored pass with accepted "abcdef012345" and a current fingerprint
            // "ABCDEF012345" is reported as a pass. A current "abcdef012346" is reported as
            // blocked.
            bool readSandboxPass=settings.ReadSandboxStatus=="EEXCISE_READ_SANDBOX_PASS"&&tokenConfigured&&currentFingerprint.Length==12
                &&string.Equals(settings.AcceptedTokenFingerprint,currentFingerprint,StringComparison.OrdinalIgnoreCase);
            return new EExciseDiagnosticsSnapshot
            {
                Environment = settings.Environment,
                ContractSha256 = settings.ContractSha256,
                TokenConfigured = tokenConfigured,
                TokenFingerprint = tokenFingerprint,
                LastApiVersion = settings.LastApiVersion,
                LastSuccessfulReadUtc = settings.LastSuccessfulReadUtc,
                LastErrorCode = settings.LastErrorCode,
                ReadSandboxStatus = readSandboxPass?"EEXCISE_READ_SANDBOX_PASS":"BLOCKED_BY_FRESH_SANDBOX_TOKEN",
                SelectedEconomicOperatorId = settings.SelectedEconomicOperatorId,
                SelectedObjectId = settings.SelectedObjectId,
                CachedOperators = CountFamily("EconomicOperator"),
                CachedObjects = CountFamily("Object"),
                CachedDirectories = CountDirectories(),
                CachedCounterparties = CountFamily("Counterparty"),
                PendingWrites = CountOutbox("Pending") + CountOutbox("Sending"),
                NeedsReviewWrites = CountOutbox("NeedsReview"),
                RemoteWritesEnabled = settings.RemoteWritesEnabled
            };
        }

        /// <summary>
        /// Calls EExciseContract.DemandRemoteWritesLocked first. It then adds the settings flag to
        /// the number of outbox rows that either allow remote writes or are Pending or Sending; any
        /// nonzero sum throws. For example, flag 0 plus one Pending row sums to 1. A missing
        /// settings row makes the sum NULL, and Convert.ToInt64 on DBNull throws
        /// InvalidCastException.
        /// </summary>
        public void AssertRemoteWritesLocked()
        {
            EExciseContract.DemandRemoteWritesLocked();
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT\r\n(SELECT remote_writes_enabled FROM eexcise_settings WHERE singleton_id=1) +\r\n(SELECT COUNT(*) FROM eexcise_outbox WHERE remote_write_allowed<>0 OR state IN ('Pending','Sending'));";
                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0) throw new InvalidOperationException("Віддалені записи еАкциз не заблоковані.");
            }
        }

        /// <summary>
        /// Counts the family's rows across all parents, not only those of the selected operator.
        /// </summary>
        private long CountFamily(string family)
        {
            DemandFamily(family);
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            { command.CommandText = "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family=@family;"; command.Parameters.AddWithValue("@family", family); return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Counts the four directory families together, across all parents.
        /// </summary>
        private long CountDirectories()
        {
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            { command.CommandText = "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family IN ('EoDictionary','AedType','AedStatus','ObjectType');"; return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Counts outbox rows in exactly the given state.
        /// </summary>
        private long CountOutbox(string state)
        {
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand())
            { command.CommandText = "SELECT COUNT(*) FROM eexcise_outbox WHERE state=@state;"; command.Parameters.AddWithValue("@state", state); return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Requires exactly one cached row. Parent and key are trimmed and lowercased to match the
        /// stored form; a null parent means the empty operator parent.
        /// </summary>
        private void DemandCached(string family,string parent,string key)
        {
            using (var connection=Database.OpenConnection()) using (var command=connection.CreateCommand())
            {
                command.CommandText="SELECT COUNT(*) FROM eexcise_remote_entities\r\nWHERE family=@family AND parent_remote_id=@parent AND remote_key=@key;";
                command.Parameters.AddWithValue("@family",family);command.Parameters.AddWithValue("@parent",(parent??string.Empty).Trim().ToLowerInvariant());command.Parameters.AddWithValue("@key",key.Trim().ToLowerInvariant());
                if(Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture)!=1) throw new InvalidOperationException("Спочатку синхронізуйте відповідні дані Sandbox XTrace.");
            }
        }
        /// <summary>
        /// The table name comes only from the fixed switch, so the concatenated SQL can name just
        /// one of four tables. The id must match exactly one row.
        /// </summary>
        private void DemandLocalEntity(string bindingType,long localId)
        {
            string table; switch(bindingType){case "LegalEntity":table="legal_entities";break;case "FiscalProfile":table="fiscal_profiles";break;case "Store":table="stores";break;case "Warehouse":table="warehouses";break;default:throw new InvalidOperationException("Невідомий тип локального об'єкта.");}
            using(var connection=Database.OpenConnection()) using(var command=connection.CreateCommand()) { command.CommandText="SELECT COUNT(*) FROM "+table+" WHERE id=@id;";command.Parameters.AddWithValue("@id",localId); if(Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture)!=1) throw new InvalidOperationException("Локальний об'єкт NorvaFen не знайдено."); }
        }
        /// <summary>
        /// A null family is checked as an empty string and rejected.
        /// </summary>
        private static void DemandFamily(string family) { if(!Families.Contains(family??string.Empty)) throw new InvalidOperationException("Невідома група кешу еАкциз."); }
        /// <summary>
        /// Blank values become null. Any other value goes to EExciseContract.GuidValue with the
        /// field label used in its messages.
        /// </summary>
        private static string NullGuid(string value,string field){return string.IsNullOrWhiteSpace(value)?null:EExciseContract.GuidValue(value,field);}
        /// <summary>
        /// Blank strings become DBNull so that the column stores NULL. Any other value is stored
        /// trimmed.
        /// </summary>
        private static object Db(string value){return string.IsNullOrWhiteSpace(value)?(object)DBNull.Value:value.Trim();}
        /// <summary>
        /// Uses the round-trip "O" format in UTC, which has a fixed width with seven fractional
        /// digits and a Z suffix. Text ordering of these timestamps, as in ORDER BY last_seen_at,
        /// therefore follows time order.
        /// </summary>
        private static string Now(){return DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture);}
        private static string Text(SqliteDataReader reader,int ordinal){return reader.IsDBNull(ordinal)?null:reader.GetString(ordinal);}
        private static DateTime? Date(SqliteDataReader reader,int ordinal){return reader.IsDBNull(ordinal)?(DateTime?)null:ParseDate(reader.GetString(ordinal));}
        /// <summary>
        /// RoundtripKind keeps a Z suffix as UTC, so ToUniversalTime leaves those values unchanged.
        /// A value without an offset is parsed as Unspecified and is converted as if it were local
        /// time. Text that does not parse throws.
        /// </summary>
        private static DateTime ParseDate(string value){return DateTime.Parse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToUniversalTime();}
        /// <summary>
        /// Any value that does not parse as an invariant-culture integer, including null, gives 0.
        /// </summary>
        private static int ParseInt(string value){int result;return int.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out result)?result:0;}
    }
}

/*
 * Runs an end-to-end check of batch import from a retail source database into a freshly migrated
 * accounting database, all inside a throwaway temp folder. The source is built by the V386 helper
 * and then extended with a sale return, a purchase session, a supplier payment, a customer debt
 * payment and an unreferenced cash-in, each given an outbox event. The test then sets up an
 * organization, two counterparties, the registered source and its counterparty mappings. It
 * imports in batches, processes the inbox, rewinds the cursor to prove replay is idempotent, and
 * finally requeues and reprocesses the review item. Any failed expectation throws
 * InvalidOperationException.
 */
using System;
using System.IO;
namespace NorvaFen.Accounting.Desktop {
public static class AccountingDesktopV387SelfTest {
    public static void Run() {
        // Stops early unless the build identity reports checkpoint 0.387 or later.
        if(!AccountingBuildIdentity.IsCheckpointAtLeast("0.387"))throw new InvalidOperationException("Current checkpoint must include v0.387 NorvaFen snapshot batch import.");
        // A fresh GUID suffix gives each run its own folder, so repeated or concurrent runs never
        // share database files; the finally block removes it.
        var root=Path.Combine(Path.GetTempPath(),"NorvaFen-Accounting-V387SelfTest-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
        try{
            var source=Path.Combine(root,"retailpos.db");var destination=Path.Combine(root,"Accounting.db");
            // One fixed UTC clock value is passed to every call below, with later steps offset by
            // whole seconds, so timestamps and ordering stay the same between runs.
            var installationId=Guid.NewGuid();var sourceDate=new DateTime(2026,8,28);var now=new DateTime(2026,8,28,11,0,0,DateTimeKind.Utc);
            // The base source comes from the V386 test; AddAccountingOperations then writes extra
            // rows and outbox ids 2 through 6 into the same file, and the checks below expect six
            // events in total.
            AccountingDesktopV386SelfTest.CreateSource(source,installationId,"Компанія v0.387","Магазин v0.387",1);AddAccountingOperations(source,installationId);
            // Despite its name this factory opens the destination accounting database; it is used
            // for migrations and for the raw SQL checks further down.
            var retailFactory=new NorvaFen.Accounting.Data.SqliteAccountingConnectionFactory(destination);
            // Migrations run first so the schema exists; the raw queries below read
            // accounting_documents, integration_inbox and integration_connections.
            var migrations=new NorvaFen.Accounting.Data.AccountingMigrationRunner(retailFactory).ApplyPending(now);
            // Migration ids begin with a four-digit counter, so an ordinal compare orders them; a
            // latest id of "0321_..." sorts below "0322_v0.401.sql" and fails the check.
            if(string.CompareOrdinal(migrations.LatestMigrationId,"0322_v0.401.sql")<0)throw new InvalidOperationException("Current deterministic migration set is incomplete.");
            var runtime=AccountingRuntimeComposition.Create(destination);
            // The returned organization is reused for the starter configuration and for binding
            // the source database.
            var org=runtime.BusinessDirectory.CreateOrganization(new NorvaFen.Accounting.Core.OrganizationDirectoryDraft{DisplayName="Організація v0.387",LegalForm="FOP",DefaultCurrencyCode="UAH"},"v0.387 import self-test organization",null,now);
            runtime.StarterConfiguration.ApplyRetailStarter(org,sourceDate,"Основна каса",null,now);
            var customer=runtime.BusinessDirectory.CreateCounterparty(new NorvaFen.Accounting.Core.CounterpartyDirectoryDraft{DisplayName="Покупець NorvaFen",CounterpartyType="Customer",IsResident=true},"v0.387 import self-test customer",null,now);
            var supplier=runtime.BusinessDirectory.CreateCounterparty(new NorvaFen.Accounting.Core.CounterpartyDirectoryDraft{DisplayName="Постачальник NorvaFen",CounterpartyType="Supplier",IsResident=true},"v0.387 import self-test supplier",null,now);
            // Registration ties the source file to the organization and yields the ConnectionId
            // that keys the mappings, imports and the cursor row in integration_connections.
            var registered=runtime.NorvafenDatabases.Register("Джерело v0.387",source,org,new DateTime(2026,8,1),"v0.387 import self-test source",null,now);
            // External key "1" matches customer id 1 and supplier id 1 inserted by
            // AddAccountingOperations, so imported operations resolve to these two counterparties.
            runtime.IntegrationMappingEditor.SetCounterpartyMapping(registered.ConnectionId,"Customer","1",customer,"v0.387 import self-test customer mapping",null,now);
            runtime.IntegrationMappingEditor.SetCounterpartyMapping(registered.ConnectionId,"Supplier","1",supplier,"v0.387 import self-test supplier mapping",null,now);
            // The baseline document count is taken after setup, so the later comparison only
            // detects documents the automatic import itself would add.
            long beforeAutomaticDocuments;using(var connection=retailFactory.Open())using(var command=connection.CreateCommand()){command.CommandText="SELECT COUNT(*) FROM accounting_documents;";beforeAutomaticDocuments=Convert.ToInt64(command.ExecuteScalar());}
            // The automatic runner repeatedly calls ImportNextBatch with a batch size of two and
            // is waited on synchronously.
            var progress=new NorvaFen.Accounting.Integration.NorvafenAutomaticImport(() => runtime.NorvafenDatabaseImport.ImportNextBatch(registered.ConnectionId,2,now),null,null).RunAsync(0L,6L,null,System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // Six events read two at a time give Batches 3, Read and Received 6, and a cursor on
            // the last outbox id, 6.
            if(progress.Read!=6 || progress.Received!=6 || progress.Batches!=3 || progress.Cursor!=6 || progress.State!="Completed")throw new InvalidOperationException("Automatic multi-batch import did not receive six events durably with the expected cursor.");
            // Receiving only stores events in the inbox; the document count must still equal the
            // baseline taken before the import.
            using(var connection=retailFactory.Open())using(var command=connection.CreateCommand()){command.CommandText="SELECT COUNT(*) FROM accounting_documents;";if(Convert.ToInt64(command.ExecuteScalar())!=beforeAutomaticDocuments)throw new InvalidOperationException("Automatic import must not create or post documents.");}
            // A separate processing pass turns received inbox events into documents, considering
            // up to 100 events in one call.
            var processed=runtime.NorvafenDatabaseImport.ProcessReceivedBatch(registered.ConnectionId,100,null,now.AddSeconds(1));
            // Of the six events, five must become documents and one must wait for review; the
            // message ties that review to the manual cash case.
            if(processed.ConsideredCount!=6||processed.AppliedCount!=5||processed.NeedsReviewCount!=1)throw new InvalidOperationException("The six supported NorvaFen snapshots did not produce five documents and one manual-cash review.");
            using(var connection=retailFactory.Open())using(var command=connection.CreateCommand()){
                // Rewinding the stored cursor to 0 forces the next import to reread every event.
                // SELECT changes() in the same command reports the rows touched by the UPDATE, and
                // anything but 1 means the connection row was not found.
                command.CommandText="UPDATE integration_connections\nSET sync_cursor_outbox_id=0\nWHERE id=@connection;\nSELECT changes();";command.Parameters.AddWithValue("@connection",registered.ConnectionId);
                if(Convert.ToInt64(command.ExecuteScalar())!=1L)throw new InvalidOperationException("Could not simulate cursor replay.");
            }
            // With the cursor rewound, all six events are read again; the inbox must recognize
            // every one as a duplicate, receive none and move the cursor back to 6.
            var replay=runtime.NorvafenDatabaseImport.ImportNextBatch(registered.ConnectionId,100,now.AddSeconds(2));
            if(replay.ReadCount!=6||replay.ReceivedCount!=0||replay.DuplicateCount!=6||replay.CursorAfter!=6L)throw new InvalidOperationException("Cursor replay was not idempotent.");
            using(var connection=retailFactory.Open())using(var command=connection.CreateCommand()){
                // Four scalar subqueries return the inbox count, imported document count, cursor
                // and sync state as one row that is read once.
                command.CommandText="SELECT\n(SELECT COUNT(*) FROM integration_inbox WHERE connection_id=@connection),\n(SELECT COUNT(*) FROM accounting_documents WHERE source_kind='NorvaFen'),\n(SELECT sync_cursor_outbox_id FROM integration_connections WHERE id=@connection),\n(SELECT last_sync_state FROM integration_connections WHERE id=@connection);";
                // After the replay the inbox still has 6 rows, there are still 5 NorvaFen
                // documents, and the state stays Ready.
                command.Parameters.AddWithValue("@connection",registered.ConnectionId);using(var reader=command.ExecuteReader()){if(!reader.Read()||reader.GetInt64(0)!=6||reader.GetInt64(1)!=5||reader.GetInt64(2)!=6||reader.GetString(3)!="Ready")throw new InvalidOperationException("Durable inbox/document/cursor invariants failed after idempotent replay.");}
            }
            // Only the one review item should be sent back for processing, and the reason text is
            // passed with it.
            var reviewsRequeued=runtime.NorvafenDatabaseImport.RequeueNeedsReviewBatch(registered.ConnectionId,10,"v0.387 self-test repeat manual cash review",null,now.AddSeconds(3));
            // Processing the requeued item again must give the same review outcome, so the review
            // decision repeats for the same input.
            var repeatedReviewPass=runtime.NorvafenDatabaseImport.ProcessReceivedBatch(registered.ConnectionId,10,null,now.AddSeconds(4));
            if(reviewsRequeued!=1||repeatedReviewPass.ConsideredCount!=1||repeatedReviewPass.NeedsReviewCount!=1)throw new InvalidOperationException("NeedsReview requeue and deterministic repeat review failed.");
        }finally{try{Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();}catch{}try{if(Directory.Exists(root))Directory.Delete(root,true);}catch{}}
    }
    /// <summary>
    /// Adds the five extra source operations the import must handle in one multi-statement command,
    /// then adds their outbox events. Existing sales are reassigned to customer 1 and payments are
    /// switched to Debt. The supplier payment of 30 is paired with cash movement 1 of -30, and the
    /// debt payment of -20 with cash movement 2 of +20. Cash movement 3 is a CashIn of 15 with no
    /// reference.
    /// </summary>
    private static void AddAccountingOperations(string databasePath,Guid installationId){
        // The connection uses the default pooled mode, which is why Run clears all pools before
        // deleting the temp folder.
        var builder=new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{DataSource=databasePath};
        using(var connection=new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString())){
            connection.Open();
            using(var command=connection.CreateCommand()){
                command.CommandText=@"UPDATE sales SET customer_id=1;
UPDATE payments SET payment_type='Debt';
INSERT INTO customers(id,name,is_active,is_deleted) VALUES(1,'Покупець NorvaFen',1,0);
INSERT INTO suppliers(id,name,tax_id,is_active) VALUES(1,'Постачальник NorvaFen','1234567890',1);

INSERT INTO sale_returns(id,number,sale_id,warehouse_id,cash_register_id,customer_id,status,total_amount,created_at,posted_at)
VALUES(1,'RET-000001',1,1,1,1,'Posted',10,@now,@now);
INSERT INTO sale_return_items(id,return_id,product_id,product_name,sku,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost)
VALUES(1,1,1,'Тестовий товар','SKU-1','шт',1,10,0,10,6);
INSERT INTO sale_return_payments(id,return_id,payment_type,amount,created_at)
VALUES(1,1,'Debt',10,@now);

INSERT INTO purchases(id,number,supplier_id,warehouse_id,document_date)
VALUES(1,'PUR-000001',1,1,'2026-08-28');
INSERT INTO purchase_sessions(id,purchase_id,number,session_date,status,total_cost,created_at,posted_at)
VALUES(1,1,'SES-000001','2026-08-28','Posted',50,@now,@now);
INSERT INTO purchase_items(id,session_id,product_id,quantity,unit_cost,line_total)
VALUES(1,1,1,1,50,50);

INSERT INTO cash_movements(id,cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,created_at,supplier_id)
VALUES(1,1,1,'CashOut',-30,'SupplierPayment',1,'Оплата постачальнику',@now,1);
INSERT INTO supplier_payments(id,supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,created_at)
VALUES(1,1,1,30,'Cash',1,'Оплата закупівлі',@now);

INSERT INTO customer_debt_transactions(id,customer_id,transaction_type,amount,payment_type,comment,created_at)
VALUES(1,1,'DebtPayment',-20,'Cash','Погашення боргу',@now);
INSERT INTO cash_movements(id,cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,created_at,supplier_id)
VALUES(2,1,1,'DebtPayment',20,'CustomerDebtTransaction',1,'Погашення боргу',@now,NULL);
INSERT INTO cash_movements(id,cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,created_at,supplier_id)
VALUES(3,1,1,'CashIn',15,NULL,NULL,'Інший дохід для класифікації',@now,NULL);";
                // One @now value serves every row, written as round-trip ISO 8601 text with a UTC
                // marker.
                command.Parameters.AddWithValue("@now",new DateTime(2026,8,28,10,5,0,DateTimeKind.Utc).ToString("o"));command.ExecuteNonQuery();
            }
            // Events point at local ids: cash movement 3 is the unreferenced cash-in, while
            // movements 1 and 2 get no event of their own and are linked to the supplier payment
            // and debt transaction rows.
            AddEvent(connection,2,"SaleReturn",1,installationId);AddEvent(connection,3,"PurchaseSession",1,installationId);
            AddEvent(connection,4,"SupplierPayment",1,installationId);AddEvent(connection,5,"DebtTransaction",1,installationId);AddEvent(connection,6,"CashMovement",3,installationId);
        }
    }
    /// <summary>
    /// Writes one outbox event for a local row in two steps: an identity row mapping the entity
    /// type and local id to a new global id at revision 1, then an outbox row carrying that same
    /// global id. Event and device ids are fresh GUIDs per call, and the store id is the
    /// installation id passed in. outboxId sets the position the import cursor advances through.
    /// </summary>
    private static void AddEvent(Microsoft.Data.Sqlite.SqliteConnection connection,long outboxId,string entityType,long localId,Guid installationId){
        var globalId=Guid.NewGuid().ToString("D");
        using(var command=connection.CreateCommand()){
            command.CommandText=@"INSERT INTO sync_entity_identity(entity_type,local_id,global_id,revision,deleted_at)
VALUES(@type,@local,@global,1,NULL);";
            command.Parameters.AddWithValue("@type",entityType);command.Parameters.AddWithValue("@local",localId);command.Parameters.AddWithValue("@global",globalId);command.ExecuteNonQuery();
        }
        using(var command=connection.CreateCommand()){
            command.CommandText=@"INSERT INTO sync_outbox(
id,event_id,device_id,entity_type,entity_global_id,operation,revision,
payload_json,occurred_at,store_global_id,payload_sha256)
VALUES(@id,@event,@device,@type,@global,'Updated',1,'{}',@now,@store,@hash);";
            command.Parameters.AddWithValue("@id",outboxId);command.Parameters.AddWithValue("@event",Guid.NewGuid().ToString("D"));command.Parameters.AddWithValue("@device",Guid.NewGuid().ToString("D"));
            command.Parameters.AddWithValue("@type",entityType);command.Parameters.AddWithValue("@global",globalId);command.Parameters.AddWithValue("@now",new DateTime(2026,8,28,10,5,0,DateTimeKind.Utc).ToString("o"));
            command.Parameters.AddWithValue("@store",installationId.ToString("D"));command.Parameters.AddWithValue("@hash",new string('b',64));command.ExecuteNonQuery();
        }
    }
}
}

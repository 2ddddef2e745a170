/*
 * Runs application startup as an ordered chain of named stages, each wrapped by Stage so that a
 * failure surfaces as AccountingStartupStageException carrying the stage name. Each stage stores
 * its report on one AccountingStartupResult, and later stages read from it. The pre-database
 * report feeds the migration expectation, which decides the pre-migration backup and drives the
 * post-migration health check. The runtime composition supplies migrations, connections and
 * recovery inspection. Startup ends by pruning old backups, writing text and JSON evidence with
 * hash verification, and pruning failure logs.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupStageException : Exception
    {
        public string Stage{get;private set;}
        /// <summary>
        /// The message reads like "Accounting startup failed at MIGRATIONS: &lt;inner message&gt;",
        /// with "unknown" in place of the inner message when inner is null.
        /// </summary>
        public AccountingStartupStageException(string stage,Exception inner)
            : base("Accounting startup failed at "+stage+": "+(inner==null?"unknown":inner.Message),inner) { Stage=stage; }
    }

    public sealed class AccountingStartupResult
    {
        public AccountingRuntimeComposition Runtime { get; set; }
        public AccountingStartupPathReport Paths { get; set; }
        public AccountingRuntimePreflightReport RuntimePreflight { get; set; }
        public AccountingRuntimePayloadReport RuntimePayload { get; set; }
        public AccountingStartupDatabaseInspectionReport PreDatabase { get; set; }
        public AccountingStartupMigrationExpectationReport MigrationExpectation { get; set; }
        public bool SafetyBackupRequired { get; set; }
        public AccountingStartupSafetyBackupResult SafetyBackup { get; set; }
        public AccountingStartupMigrationVerificationReport Migrations { get; set; }
        public AccountingStartupPostMigrationHealthReport PostDatabase { get; set; }
        public AccountingRecoverySnapshot Recovery { get; set; }
        public AccountingStartupBackupRetentionReport Retention { get; set; }
        public AccountingStartupEvidenceWrittenReport Evidence { get; set; }
        public AccountingAcceptanceWrittenReport EvidenceJson { get; set; }
        public bool PreviousStartupIncomplete { get; set; }
        /// <summary>
        /// True only when a pre-database inspection ran and found no database file.
        /// </summary>
        public bool IsFirstDatabaseCreation { get { return PreDatabase!=null && !PreDatabase.Exists; } }
    }

    public static class AccountingStartupCoordinator
    {
        public static AccountingStartupResult Run(string dataRoot,string databasePath,string backupRoot,DateTime utcNow)
        {
            // Paths are preflighted inside the run, and no incomplete earlier startup is reported.
            return Run(dataRoot,databasePath,backupRoot,utcNow,null,false);
        }
        public static AccountingStartupResult Run(
            string dataRoot,
            string databasePath,
            string backupRoot,
            DateTime utcNow,
            AccountingStartupPathReport verifiedPaths,
            bool previousStartupIncomplete)
        {
            // Every stage closure below shares this result object, both filling it and reading
            // from it.
            var x=new AccountingStartupResult { PreviousStartupIncomplete=previousStartupIncomplete };
            // Caller-supplied paths skip the PATH_PREFLIGHT stage but are still checked below.
            // That check runs outside Stage, so its failure is not wrapped with a stage name.
            x.Paths=verifiedPaths
                ?? Stage("PATH_PREFLIGHT",()=>
                {
                    var paths=AccountingStartupPathPreflight.Run(dataRoot,databasePath,backupRoot);
                    AccountingStartupPathPreflight.DemandPassed(paths);
                    return paths;
                });
            if(verifiedPaths!=null)
                AccountingStartupPathPreflight.DemandPassed(x.Paths);
            x.RuntimePreflight=Stage("RUNTIME_PREFLIGHT",()=>
            {
                var value=AccountingRuntimePreflight.Run(databasePath);
                if(!value.Passed)
                    throw new InvalidOperationException("Normal startup runtime preflight failed.");
                return value;
            });
            x.RuntimePayload=Stage("RUNTIME_PAYLOAD",()=>
            {
                // Inspects the application's base directory, not the data root.
                var value=AccountingRuntimePayloadInspector.Inspect(AppDomain.CurrentDomain.BaseDirectory);
                if(!value.Passed)
                    throw new InvalidOperationException("Normal startup runtime payload integrity gate failed.");
                return value;
            });
            x.PreDatabase=Stage("PRE_DATABASE_INSPECTION",()=>
            {
                var db=AccountingStartupDatabaseInspection.Inspect(databasePath);
                AccountingStartupDatabaseInspection.DemandSafe(db);
                return db;
            });
            x.MigrationExpectation=Stage("MIGRATION_EXPECTATION",()=>
            {
                var expectation=AccountingStartupMigrationExpectation.Capture();
                // Must run after PRE_DATABASE_INSPECTION because it reads x.PreDatabase through
                // the closure.
                AccountingStartupMigrationExpectation.DemandCompatible(x.PreDatabase,expectation);
                return expectation;
            });
            // Computed outside Stage, so an exception here propagates unwrapped. The flag tells
            // CreateIfNeeded whether a backup is needed, and DemandPassed then checks the outcome.
            x.SafetyBackupRequired=AccountingStartupMigrationExpectation.RequiresSafetyBackup(x.PreDatabase,x.MigrationExpectation);
            x.SafetyBackup=Stage("PRE_MIGRATION_BACKUP",()=>
            {
                var value=AccountingStartupSafetyBackup.CreateIfNeeded(databasePath,backupRoot,"0.402",utcNow,x.SafetyBackupRequired);
                AccountingStartupSafetyBackup.DemandPassed(value);
                return value;
            });
            // Composition happens only after the backup stage, and every following stage
            // dereferences x.Runtime, so it cannot move later.
            x.Runtime=Stage("RUNTIME_COMPOSITION",()=>AccountingRuntimeComposition.Create(databasePath));
            x.Migrations=Stage("MIGRATIONS",()=>AccountingStartupMigrationVerification.Run(x.Runtime.Migrations,utcNow));
            x.PostDatabase=Stage("POST_DATABASE_HEALTH",()=>
            {
                var value=AccountingStartupPostMigrationHealth.Run(x.Runtime.Connections,x.MigrationExpectation);
                AccountingStartupPostMigrationHealth.DemandPassed(value);
                return value;
            });
            x.Recovery=Stage("RECOVERY_INSPECTION",()=>x.Runtime.RecoveryInspection.Inspect());
            x.Retention=Stage("BACKUP_RETENTION",()=>
            {
                // Keeps the five newest startup backups. Prune reports errors instead of throwing,
                // so Passed is checked to turn them into a stage failure.
                var value=AccountingStartupBackupRetention.Prune(backupRoot,5);
                if(!value.Passed) throw new InvalidOperationException("Startup backup retention failed: "+value.Error);
                return value;
            });
            x.Evidence=Stage("STARTUP_EVIDENCE",()=>
            {
                var value=AccountingStartupEvidenceWriter.Write(dataRoot,new AccountingStartupEvidence
                {
                    StartedUtc=utcNow,
                    CompletedUtc=DateTime.UtcNow,
                    Paths=x.Paths,
                    RuntimePreflight=x.RuntimePreflight,
                    RuntimePayload=x.RuntimePayload,
                    PreDatabase=x.PreDatabase,
                    MigrationExpectation=x.MigrationExpectation,
                    SafetyBackupRequired=x.SafetyBackupRequired,
                    SafetyBackup=x.SafetyBackup,
                    Migrations=x.Migrations,
                    PostDatabase=x.PostDatabase,
                    Recovery=x.Recovery,
                    Retention=x.Retention,
                    PreviousStartupIncomplete=x.PreviousStartupIncomplete
                });
                // The text evidence must verify against its hash before the JSON copy is written,
                // and its Sha256 is handed to the JSON writer.
                if(!AccountingStartupEvidenceVerifier.Verify(value.ReportPath,value.HashPath))
                    throw new InvalidOperationException("Startup evidence SHA-256 verification failed.");
                // Builds a second evidence object with the same fields. CompletedUtc is read again
                // here, so it can differ slightly from the text report's value.
                x.EvidenceJson=AccountingStartupEvidenceJsonWriter.Write(dataRoot,new AccountingStartupEvidence
                {
                    StartedUtc=utcNow,
                    CompletedUtc=DateTime.UtcNow,
                    Paths=x.Paths,
                    RuntimePreflight=x.RuntimePreflight,
                    RuntimePayload=x.RuntimePayload,
                    PreDatabase=x.PreDatabase,
                    MigrationExpectation=x.MigrationExpectation,
                    SafetyBackupRequired=x.SafetyBackupRequired,
                    SafetyBackup=x.SafetyBackup,
                    Migrations=x.Migrations,
                    PostDatabase=x.PostDatabase,
                    Recovery=x.Recovery,
                    Retention=x.Retention,
                    PreviousStartupIncomplete=x.PreviousStartupIncomplete
                },value.Sha256);
                    // x.EvidenceJson is already assigned when this check fails.
                    if(!AccountingStartupEvidenceVerifier.Verify(x.EvidenceJson.ReportPath,x.EvidenceJson.HashPath))
                        throw new InvalidOperationException("Startup JSON evidence SHA-256 verification failed.");
                    // Keeps the 20 newest failure logs. Any exception from this pruning, like a
                    // failed JSON verification, is reported under STARTUP_EVIDENCE.
                    AccountingStartupDiagnosticRetention.Prune(dataRoot,20);
                return value;
            });
            return x;
        }
        private static T Stage<T>(string stage,Func<T> action)
        {
            // An inner AccountingStartupStageException is rethrown unchanged so the innermost
            // stage name survives. Any other exception is wrapped with this stage's name.
            try { return action(); }
            catch(AccountingStartupStageException) { throw; }
            catch(Exception error) { throw new AccountingStartupStageException(stage,error); }
        }
    }
}

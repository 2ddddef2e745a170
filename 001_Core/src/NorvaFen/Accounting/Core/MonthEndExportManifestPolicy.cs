/*
 * Data shapes for month-end export manifests and for recovery, workbench and readiness reports.
 * Only the recovery report carries logic, and the lists start empty so callers can add items
 * without null checks.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
    public sealed class MonthEndManifestItem { public int LineNo{get;set;} public string ArtifactKind{get;set;} public string ArtifactRef{get;set;} public string ArtifactSha256{get;set;} }
    public sealed class MonthEndExportManifest { public long Id{get;set;} public long PackId{get;set;} public string ManifestSha256{get;set;} public List<MonthEndManifestItem> Items{get;set;}=new List<MonthEndManifestItem>(); }
    /// <summary>
    /// Healthy looks only at closed periods missing a pack; packs missing a manifest are counted
    /// but do not make the report unhealthy.
    /// </summary>
    public sealed class MonthEndRecoveryReport { public long ClosedPeriodsMissingPack{get;set;} public long CurrentPacksMissingManifest{get;set;} public bool Healthy{get{return ClosedPeriodsMissingPack==0;}} }
    public sealed class MonthEndWorkbenchRow { public long RunId{get;set;} public int Year{get;set;} public int Month{get;set;} public string State{get;set;} public bool IsFresh{get;set;} public int PendingRequired{get;set;} public int Completed{get;set;} public int Total{get;set;} }
    public sealed class MonthEndReadinessReport { public bool ChecklistConfigured{get;set;} public bool Ready{get;set;} public long? LatestRunId{get;set;} public string Message{get;set;} public List<string> Issues{get;set;}=new List<string>(); }
}

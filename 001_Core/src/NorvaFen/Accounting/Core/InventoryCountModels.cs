/*
 * Snapshots, list rows and events for inventory count sessions, plus the status guards and the
 * reason rule that gate the count workflow. A session's readiness flags are derived from its
 * lines' counted quantities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorvaFen.Accounting.Core;
/// <summary>
/// Variance is null until the line is counted, then counted minus expected: expected 2000000 and
/// counted 1500000 gives -500000. Checked arithmetic throws OverflowException instead of wrapping.
/// </summary>
public sealed class InventoryCountLineSnapshot{public long LineId{get;set;}public long ExpectedQuantityMicrounits{get;set;}public long ExpectedValueMinor{get;set;}public long ProductDimensionValueId{get;set;}public int LineNo{get;set;}public string ProductStableUid{get;set;}public string ProductName{get;set;}public long? CountedQuantityMicrounits{get;set;}public long? VarianceMicrounits=>CountedQuantityMicrounits==null? (long?)null : checked(CountedQuantityMicrounits.Value-ExpectedQuantityMicrounits);}
/// <summary>
/// With no lines both flags are false, and a line counted exactly at its expected quantity adds no
/// variance.
/// </summary>
public sealed class InventoryCountSessionSnapshot{public long SessionId{get;set;}public long OrganizationId{get;set;}public Guid StableUid{get;set;}public string WarehouseStableUid{get;set;}public string WarehouseName{get;set;}public string Status{get;set;}public string Memo{get;set;}public DateTime CountDateLocal{get;set;}public List<InventoryCountLineSnapshot> Lines{get;set;}=new();public bool HasUncounted=>Lines.Any(l=>l.CountedQuantityMicrounits==null);public bool HasVariance=>Lines.Any(l=>l.VarianceMicrounits!=null&&l.VarianceMicrounits.Value!=0);}
public sealed class InventoryCountEntry{public string ProductStableUid{get;set;}public string CountedQuantityDecimal{get;set;}}
public sealed class InventoryCountSessionListRow{public long SessionId{get;set;}public int LineCount{get;set;}public int CountedLineCount{get;set;}public int VarianceLineCount{get;set;}public Guid StableUid{get;set;}public DateTime CountDateLocal{get;set;}public string WarehouseStableUid{get;set;}public string WarehouseName{get;set;}public string Status{get;set;}public string Memo{get;set;}public long? AdjustmentBatchId{get;set;}public string AdjustmentBatchStatus{get;set;}public long? ShortageDocumentId{get;set;}public long? SurplusDocumentId{get;set;}}
public sealed class InventoryCountEventRow{public long EventId{get;set;}public DateTime CreatedAtUtc{get;set;}public string EventType{get;set;}public string PreviousState{get;set;}public string NewState{get;set;}public string Message{get;set;}public long? InventoryCountLineId{get;set;}public long? UserId{get;set;}}
/// <summary>
/// Statuses are compared exactly. Freezing also needs every line counted, and cancelling is allowed
/// only from Draft, Counting or Frozen.
/// </summary>
public static class InventoryCountWorkflowPolicy{public static bool CanStart(string status)=>status=="Draft";public static bool CanRecord(string status)=>status=="Counting";public static bool CanFreeze(string status,bool hasUncounted)=>status=="Counting"&&!hasUncounted;public static bool CanReview(string status)=>status=="Frozen";public static bool CanCancel(string status)=>status=="Draft"||status=="Counting"||status=="Frozen";}
/// <summary>
/// Null becomes empty, and the trimmed reason must be 5 to 1000 characters; it is returned trimmed,
/// so "  ok  " throws after trimming to 2 characters.
/// </summary>
public static class InventoryCountPolicy{public static string DemandReason(string value,string operation){var r=(value??string.Empty).Trim();if(r.Length<5)throw new InvalidOperationException(operation+" requires a meaningful reason.");if(r.Length>1000)throw new InvalidOperationException(operation+" reason exceeds 1000 characters.");return r;}}

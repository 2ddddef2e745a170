/*
 * Summary counters and a readiness report for the intercompany workbench; readiness depends only
 * on blockers, so warnings alone still leave it Ready.
 */
namespace NorvaFen.Accounting.Core;
public sealed class IntercompanyWorkbenchSummary
{public long OrganizationId{get;set;}public long DueFromMinor{get;set;}public long DueToMinor{get;set;}public int ActivePartnerCount{get;set;}public int NeedsReviewPairCount{get;set;}public int StaleReconciliationCount{get;set;}}
public sealed class IntercompanyReadinessReport
{public System.Collections.Generic.List<string>Blockers{get;}=new();public System.Collections.Generic.List<string>Warnings{get;}=new();public bool Ready=>Blockers.Count==0;}

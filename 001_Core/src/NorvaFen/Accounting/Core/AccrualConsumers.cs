/*
 * Validates accrual schedule drafts and splits a schedule total into monthly installments, and
 * also defines the row and report shapes for the forecast, health and outstanding views. For a
 * given installment index, PlannedAmount gives its share of the total and PeriodAt gives the first
 * day of its month, counted from the schedule's start month. Both methods assume the ranges that
 * DemandDraft enforces.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core{
public static class AccrualSchedulePolicy{
public static void DemandDraft(AccrualScheduleDraft d){
// A null draft fails here with the identity message before any other check runs.
if(d==null||d.OrganizationId<=0||string.IsNullOrWhiteSpace(d.StableUid)||string.IsNullOrWhiteSpace(d.Code)||string.IsNullOrWhiteSpace(d.Name))
throw new InvalidOperationException("Accrual schedule identity is incomplete.");
AccrualScheduleKinds.Demand(d.Kind);
// The trimmed currency code must have exactly three characters. The period count must be 1 to 600,
// the start year 2000 to 2200, the start month 1 to 12, and the total must be positive.
if(string.IsNullOrWhiteSpace(d.CurrencyCode)||d.CurrencyCode.Trim().Length!=3||d.TotalMinor<=0||d.PeriodCount<=0||d.PeriodCount>600||d.StartYear<2000||d.StartYear>2200||d.StartMonth<1||d.StartMonth>12)
throw new InvalidOperationException("Accrual schedule monetary/period basis is invalid.");
}
public static long PlannedAmount(long total,int periods,int index){
if(total<=0||periods<=0||index<0||index>=periods)throw new ArgumentOutOfRangeException();
// Integer division drops the remainder here, and the last installment takes it back.
long unit=total/periods;
if(index!=periods-1)return unit;
// For example, a total of 1000 over 3 periods gives 333 at indexes 0 and 1, and 1000 − 666 = 334
// at index 2. The installments therefore always add up to the total.
return total-unit*(periods-1);
}
/// <summary>
/// The index is added as whole months to the first day of the start month. Start month 11 with
/// index 3 lands on month 2 of the next year. An invalid month makes the DateTime constructor
/// throw.
/// </summary>
public static DateTime PeriodAt(int y,int m,int index){return new DateTime(y,m,1).AddMonths(index);}
}
public sealed class AccrualForecastRow{public long ScheduleId{get;set;}public string ScheduleCode{get;set;}public string ScheduleName{get;set;}public string Kind{get;set;}public string CurrencyCode{get;set;}public int Year{get;set;}public int Month{get;set;}public long PlannedMinor{get;set;}public long RecognizedMinor{get;set;}public long OutstandingMinor{get;set;}}
public sealed class AccrualForecastReport{public long TotalOutstandingMinor{get;set;}public List<AccrualForecastRow> Rows{get;set;}=new List<AccrualForecastRow>();}
public sealed class AccrualHealthItem{public string Code{get;set;}public string Severity{get;set;}public long Count{get;set;}public string Message{get;set;}}
/// <summary>
/// Health depends only on Blockers, so any number of warnings still leaves the report healthy.
/// </summary>
public sealed class AccrualHealthReport{public long Blockers{get;set;}public long Warnings{get;set;}public bool IsHealthy{get{return Blockers==0;}}public List<AccrualHealthItem> Items{get;set;}=new List<AccrualHealthItem>();}
public sealed class AccrualOutstandingRow{public long ScheduleId{get;set;}public string Code{get;set;}public string Name{get;set;}public string Kind{get;set;}public string CurrencyCode{get;set;}public long TotalMinor{get;set;}public long RecognizedMinor{get;set;}public long OutstandingMinor{get;set;}public DateTime?NextRecognitionMonth{get;set;}public int OverdueInstallments{get;set;}}
public sealed class AccrualOutstandingReport{public long TotalOutstandingMinor{get;set;}public int OverdueInstallments{get;set;}public List<AccrualOutstandingRow> Rows{get;set;}=new List<AccrualOutstandingRow>();}
}

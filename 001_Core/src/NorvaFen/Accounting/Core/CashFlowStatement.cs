/*
 * Holds the data for a monthly cash flow statement: categories tagged with an activity type,
 * per-category inflow and outflow lines, and monthly totals. The report checks itself by tying
 * opening money plus classified and unclassified net movement to closing money.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class CashFlowCategory{public long Id{get;set;} public string Code{get;set;} public string Name{get;set;} public string ActivityType{get;set;} public int SortOrder{get;set;}}
/// <summary>
/// Matching is exact and case-sensitive, so "operating" or a value with padding is not an activity.
/// </summary>
public static class CashFlowPolicy{public static bool IsActivity(string v){return v=="Operating"||v=="Investing"||v=="Financing";}}
/// <summary>
/// NetMinor is computed on each read; with inflow 700 and outflow 900 it gives -200, and the
/// checked subtraction throws OverflowException instead of wrapping.
/// </summary>
public sealed class CashFlowStatementLine{public string CategoryCode{get;set;} public string CategoryName{get;set;} public string ActivityType{get;set;} public long InflowMinor{get;set;} public long OutflowMinor{get;set;} public long NetMinor{get{return checked(InflowMinor-OutflowMinor);}}}
/// <summary>
/// Reconciles is true when opening 1000 + classified 300 + unclassified -50 equals closing 1250; a
/// sum that overflows throws instead of returning false.
/// </summary>
public sealed class CashFlowStatementReport{public long OrganizationId{get;set;} public int Year{get;set;} public int Month{get;set;} public long OpeningMoneyMinor{get;set;} public long InflowMinor{get;set;} public long OutflowMinor{get;set;} public long ClosingMoneyMinor{get;set;} public long ClassifiedNetMinor{get;set;} public long UnclassifiedNetMinor{get;set;} public bool Reconciles{get{return checked(OpeningMoneyMinor+ClassifiedNetMinor+UnclassifiedNetMinor)==ClosingMoneyMinor;}} public List<CashFlowStatementLine> Lines{get;set;}=new List<CashFlowStatementLine>();}}

/*
 * Holds a monthly balance sheet report and the sign rule that turns debit and credit totals into
 * natural balances. Difference subtracts liabilities, equity and the period result from assets,
 * and a report is balanced only when that difference is exactly zero.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core{
public sealed class BalanceSheetLine{public string LineCode{get;set;}public string Name{get;set;}public string SectionCode{get;set;}public int SortOrder{get;set;}public long AmountMinor{get;set;}}
public sealed class BalanceSheetReport{
public long OrganizationId{get;set;}public int Year{get;set;}public int Month{get;set;}
public long AssetsMinor{get;set;}public long LiabilitiesMinor{get;set;}public long EquityMinor{get;set;}
public long SyntheticPeriodResultMinor{get;set;}public long DifferenceMinor{get;set;}
public bool IsBalanced{get{return DifferenceMinor==0;}}
public List<BalanceSheetLine> Lines{get;set;}=new List<BalanceSheetLine>();
}
public static class BalanceSheetPolicy{
public static long Natural(string type,long debit,long credit){
// Asset and Expense balances are debit minus credit, while Liability, Equity and Revenue balances
// are credit minus debit. Any other type yields 0. For example, an Asset with debit 500 and credit
// 200 gives 300. The checked subtraction throws OverflowException instead of wrapping.
if(type=="Asset"||type=="Expense")return checked(debit-credit);if(type=="Liability"||type=="Equity"||type=="Revenue")return checked(credit-debit);return 0;
}
/// <summary>
/// For example, assets 1000, liabilities 400, equity 500 and a result of 100 give a difference of
/// 0. Any nonzero value makes IsBalanced false.
/// </summary>
public static long Difference(long a,long l,long e,long result){return checked(a-l-e-result);}
}
}

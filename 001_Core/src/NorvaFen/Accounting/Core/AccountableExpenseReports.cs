/*
 * Defines draft and resolution shapes for accountable expense lines. A policy rejects unusable
 * lines and turns an account role into the ExpenseRole: component code.
 */
using System;
namespace NorvaFen.Accounting.Core { public sealed class AccountableExpenseLineDraft{public string CategoryCode{get;set;}public DateTime ExpenseDateLocal{get;set;}public long AmountMinor{get;set;}public string MerchantName{get;set;}public string ReceiptReference{get;set;}public string Memo{get;set;}}  public sealed class AccountableExpenseCategoryResolution{public long RevisionId{get;set;}public string CategoryCode{get;set;}public string AccountRoleCode{get;set;}}
/// <summary>
/// RoleComponent trims and validates the role through AccountRoleCatalog, so an unknown role throws
/// instead of producing a component code.
/// </summary>
public static class AccountableExpensePolicy{ public static void DemandLine(AccountableExpenseLineDraft x){ if(x==null||String.IsNullOrWhiteSpace(x.CategoryCode)||x.ExpenseDateLocal==default(DateTime)||x.AmountMinor<=0) throw new InvalidOperationException("Accountable expense line is invalid."); } public static string RoleComponent(string role){ return "ExpenseRole:" + AccountRoleCatalog.DemandKnown(role); }} }

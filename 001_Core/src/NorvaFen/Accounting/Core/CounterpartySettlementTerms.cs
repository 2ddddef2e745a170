/*
 * Holds a counterparty's settlement terms draft and the checks and due date arithmetic used with
 * those terms.
 */
using System;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// Currency defaults to UAH unless it is set.
/// </summary>
public sealed class CounterpartySettlementProfileDraft{public long OrganizationId{get;set;} public long CounterpartyId{get;set;} public string CurrencyCode{get;set;}="UAH"; public int ReceivableDueDays{get;set;} public int PayableDueDays{get;set;} public long? CreditLimitMinor{get;set;} public int OverdueWarningDays{get;set;}}
/// <summary>
/// Days must lie in 0 to 3650, and a currency is trimmed and upper-cased before its length is
/// checked. DueDate drops the time of day, so 15:30 plus 30 days becomes midnight thirty days
/// later.
/// </summary>
public static class CounterpartySettlementTermsPolicy{public static int DemandDays(int v){if(v<0||v>3650)throw new InvalidOperationException("Settlement days must be between 0 and 3650.");return v;} public static long? DemandCreditLimit(long? v){if(v.HasValue&&v.Value<0)throw new InvalidOperationException("Credit limit cannot be negative.");return v;} public static string DemandCurrency(string v){var x=(v??string.Empty).Trim().ToUpperInvariant();if(x.Length!=3)throw new InvalidOperationException("Settlement currency must be a 3-letter code.");return x;} public static DateTime DueDate(DateTime accountingDate,int days){DemandDays(days);return accountingDate.Date.AddDays(days);}}
}

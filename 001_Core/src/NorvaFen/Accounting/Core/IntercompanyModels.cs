/*
 * Intercompany partner draft, the shared validation rules for partners, currency and amount, and
 * an outstanding-balance report row per partner and currency.
 */
using System;
namespace NorvaFen.Accounting.Core;
public sealed class IntercompanyPartnerDraft{public long OrganizationId{get;set;}public long LinkedOrganizationId{get;set;}public long CounterpartyId{get;set;}public DateTime EffectiveFrom{get;set;}public string DisplayName{get;set;}}
/// <summary>
/// A partner needs positive, distinct organization ids, a positive counterparty, a non-default
/// effective date and a non-blank name. Currency checks only that the trimmed length is three, so "
/// eur " returns "EUR".
/// </summary>
public static class IntercompanyPolicy{public static void DemandPartner(IntercompanyPartnerDraft x){if(x==null||x.OrganizationId<=0||x.LinkedOrganizationId<=0||x.OrganizationId==x.LinkedOrganizationId||x.CounterpartyId<=0||x.EffectiveFrom==default(DateTime)||string.IsNullOrWhiteSpace(x.DisplayName))throw new InvalidOperationException("Intercompany partner identity is invalid.");}public static string Currency(string x){var c=(x??"").Trim().ToUpperInvariant();if(c.Length!=3)throw new InvalidOperationException("Intercompany currency is invalid.");return c;}public static long Amount(long x){if(x<=0)throw new InvalidOperationException("Intercompany amount must be positive.");return x;}}
/// <summary>
/// Net is due-from minus due-to: 500 due from and 800 due to gives -300.
/// </summary>
public sealed class IntercompanyOutstandingRow{public long OrganizationId{get;set;}public long PartnerId{get;set;}public long LinkedOrganizationId{get;set;}public long DueFromMinor{get;set;}public long DueToMinor{get;set;}public string CurrencyCode{get;set;}public long NetMinor=>DueFromMinor-DueToMinor;}
public sealed class IntercompanyOutstandingReport{public System.Collections.Generic.List<IntercompanyOutstandingRow> Rows{get;}=new();}

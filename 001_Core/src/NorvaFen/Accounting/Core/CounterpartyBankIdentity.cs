/*
 * Defines the draft, the stored snapshot and the validation for linking an IBAN to a counterparty.
 */
using System;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// A new identity is treated as manually entered unless the caller sets SourceKind.
/// </summary>
public sealed class CounterpartyBankIdentityDraft{public long OrganizationId{get;set;} public long CounterpartyId{get;set;} public string Iban{get;set;} public string SourceKind{get;set;}="Manual";}
public sealed class CounterpartyBankIdentitySnapshot{public long Id{get;set;} public string StableUid{get;set;} public long OrganizationId{get;set;} public long CounterpartyId{get;set;} public string CounterpartyStableUid{get;set;} public string CounterpartyType{get;set;} public string IbanNormalized{get;set;} public bool IsActive{get;set;}}
/// <summary>
/// Demand checks the ids first and then the IBAN through MoneyDirectoryPolicy.DemandIban, whose
/// result it discards, and it accepts only "Manual" or "Observed" sources.
/// </summary>
public static class CounterpartyBankIdentityPolicy{public static string NormalizeIban(string x){return MoneyDirectoryPolicy.DemandIban(x);} public static void Demand(CounterpartyBankIdentityDraft x){if(x==null||x.OrganizationId<=0||x.CounterpartyId<=0)throw new InvalidOperationException("Counterparty bank identity is incomplete.");NormalizeIban(x.Iban);if(x.SourceKind!="Manual"&&x.SourceKind!="Observed")throw new InvalidOperationException("Counterparty bank identity source is invalid.");}}
}

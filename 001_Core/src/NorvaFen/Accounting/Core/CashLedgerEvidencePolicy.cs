/*
 * Builds a stable SHA-256 fingerprint for one cash ledger evidence row from its identity fields.
 * The row type carries the same fields, and the fingerprint is checked against its
 * VerificationSha256 value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace NorvaFen.Accounting.Core
{
public sealed class CashLedgerEvidenceRow{public long JournalEntryLineId{get;set;} public long CashAccountId{get;set;} public string CashAccountStableUid{get;set;} public DateTime EntryDateLocal{get;set;} public string Direction{get;set;} public long AmountMinor{get;set;} public string CurrencyCode{get;set;} public string VerificationSha256{get;set;}}
public static class CashLedgerEvidencePolicy
{
    /// <summary>
    /// Returns 64 uppercase hex characters; the fields are joined with "|" in a fixed order, so
    /// changing the order, separators or formats changes every hash for the same inputs.
    /// </summary>
    public static string Fingerprint(long journalLineId,string cashUid,DateTime date,string direction,long amount,string currency)
    {
        // Every part must be present and positive before hashing, and direction must be exactly
        // "In" or "Out".
        if(journalLineId<=0 || string.IsNullOrWhiteSpace(cashUid) || date==default(DateTime) || (direction!="In" && direction!="Out") || amount<=0 || string.IsNullOrWhiteSpace(currency))
            throw new InvalidOperationException("Cash ledger evidence identity is invalid.");
        // The date is formatted to whole seconds with the invariant culture. The UID is trimmed
        // but keeps its case, while the currency is trimmed and upper-cased, so " uah " and "UAH"
        // hash the same.
        string payload=journalLineId.ToString()+"|"+cashUid.Trim()+"|"+date.ToString("yyyy-MM-ddTHH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)+"|"+direction+"|"+amount.ToString()+"|"+currency.Trim().ToUpperInvariant();
        using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-","");
    }
}
}

/*
 * Computes and seals an indirect-tax assessment for an existing accounting document in one
 * immediate transaction. CreateAndSeal reads the document's currency and total along with a tax
 * code revision's rate and amount mode, and checks the assessed amount against that total.
 * IndirectTaxCalculator then splits the amount into base, tax and gross. The method inserts a
 * Draft row carrying a SHA-256 fingerprint of the inputs and results, then flips it to Sealed
 * before committing. An exception at any step leaves the transaction uncommitted, so no lone Draft
 * row survives.
 */
using System;
using System.Data;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    /// <summary>Creates an immutable indirect-tax calculation snapshot from an existing accounting document.</summary>
    public sealed class SqliteIndirectTaxAssessmentService
    {
        readonly IAccountingConnectionFactory _connectionFactory;
        public SqliteIndirectTaxAssessmentService(IAccountingConnectionFactory c) { _connectionFactory = c ?? throw new ArgumentNullException("c"); }
        /// <summary>
        /// Returns the new assessment id; date is the assessment's local date, and utc stamps both
        /// creation and sealing.
        /// </summary>
        public long CreateAndSeal(long org, long source, long revision, DateTime date, long amount, long? user, DateTime utc)
        {
            using (SqliteConnection c = _connectionFactory.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                string currency;
                int rateBps;
                string amountMode;
                long sourceTotal;
                using (SqliteCommand q = c.CreateCommand())
                {
                    q.Transaction = tx;
                    // A row comes back only if the document belongs to the organization and the
                    // revision id exists; either one missing gives the same error.
                    q.CommandText = "SELECT d.currency_code,d.total_minor,r.rate_bps,r.amount_mode FROM accounting_documents d JOIN indirect_tax_code_revisions r ON r.id=@r WHERE d.id=@d AND d.organization_id=@o;";
                    q.Parameters.AddWithValue("@r", revision); q.Parameters.AddWithValue("@d", source); q.Parameters.AddWithValue("@o", org);
                    using (SqliteDataReader r = q.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Indirect-tax source/revision not found."); currency=r.GetString(0); sourceTotal=r.GetInt64(1); rateBps=r.GetInt32(2); amountMode=r.GetString(3); }
                }
                // The amount is bounded by the document total: with a total of 10000, amounts 0
                // through 10000 pass and 10001 throws.
                if (amount < 0 || amount > sourceTotal) throw new InvalidOperationException("Indirect-tax assessed amount must fit source document total.");
                IndirectTaxCalculation calc = IndirectTaxCalculator.Calculate(amount, rateBps, amountMode);
                // The fingerprint input joins the identifiers, assessment date, calculated figures
                // and source total with '|'. For example, org 7, source 12 and revision 3 start it
                // with "7|12|3|", and changing any part changes the hash.
                string sha = Sha(org+"|"+source+"|"+revision+"|"+date.ToString("yyyy-MM-dd")+"|"+calc.BaseMinor+"|"+calc.TaxMinor+"|"+calc.GrossMinor+"|"+sourceTotal);
                long id;
                using (SqliteCommand q = c.CreateCommand())
                {
                    q.Transaction = tx;
                    // The insert and last_insert_rowid() run in one command on the same
                    // connection, so the scalar is this row's id.
                    q.CommandText = "INSERT INTO indirect_tax_assessments(stable_uid,organization_id,source_document_id,tax_code_revision_id,assessment_date_local,currency_code,base_minor,tax_minor,gross_minor,state,source_document_total_minor,assessment_sha256,created_at_utc,created_by_user_id)VALUES(@u,@o,@d,@r,@date,@cur,@b,@t,@g,'Draft',@total,@sha,@now,@by);SELECT last_insert_rowid();";
                    q.Parameters.AddWithValue("@u", Guid.NewGuid().ToString("D").ToUpperInvariant()); q.Parameters.AddWithValue("@o", org); q.Parameters.AddWithValue("@d", source); q.Parameters.AddWithValue("@r", revision); q.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd")); q.Parameters.AddWithValue("@cur", currency); q.Parameters.AddWithValue("@b", calc.BaseMinor); q.Parameters.AddWithValue("@t", calc.TaxMinor); q.Parameters.AddWithValue("@g", calc.GrossMinor); q.Parameters.AddWithValue("@total", sourceTotal); q.Parameters.AddWithValue("@sha", sha); q.Parameters.AddWithValue("@now", utc.ToUniversalTime().ToString("o")); q.Parameters.AddWithValue("@by", (object)user ?? DBNull.Value);
                    id = Convert.ToInt64(q.ExecuteScalar());
                }
                // The seal matches only a row still in Draft; anything other than exactly one
                // updated row throws, and nothing is committed.
                using (SqliteCommand q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = "UPDATE indirect_tax_assessments SET state='Sealed',sealed_at_utc=@n WHERE id=@id AND state='Draft';"; q.Parameters.AddWithValue("@n", utc.ToUniversalTime().ToString("o")); q.Parameters.AddWithValue("@id", id); if (q.ExecuteNonQuery()!=1) throw new InvalidOperationException("Indirect-tax assessment seal failed."); }
                tx.Commit();
                return id;
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters with no separators.
        /// </summary>
        static string Sha(string x){ using (System.Security.Cryptography.SHA256 h=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(x))).Replace("-", "").ToLowerInvariant(); }
    }
}

/*
 * Lists an organization's indirect-tax assessments in a date range, joining each to its code
 * revision and code to report the code and direction, without changing any data.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data
{
    /// <summary>Read-only traceability query; does not recompute or mutate tax.</summary>
    public sealed class SqliteIndirectTaxReadService
    {
        readonly IAccountingConnectionFactory _c;
        public SqliteIndirectTaxReadService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// from and to are inclusive and compared as dates only, so their time parts are ignored.
        /// Rows come ordered by assessment date, then id, and a range with no assessments yields an
        /// empty list.
        /// </summary>
        public IList<IndirectTaxAssessmentRow> Assessments(long org,DateTime from,DateTime to)
        {
            List<IndirectTaxAssessmentRow> rows=new List<IndirectTaxAssessmentRow>();
            // The stored assessment date text is parsed back into a DateTime for each row; base
            // and tax are returned as stored, not recalculated.
            using(SqliteConnection x=_c.Open()) using(SqliteCommand q=x.CreateCommand()){q.CommandText="SELECT a.id,a.source_document_id,c.code,c.tax_direction,a.currency_code,a.base_minor,a.tax_minor,a.state,a.assessment_date_local FROM indirect_tax_assessments a JOIN indirect_tax_code_revisions r ON r.id=a.tax_code_revision_id JOIN indirect_tax_codes c ON c.id=r.tax_code_id WHERE a.organization_id=@o AND date(a.assessment_date_local) BETWEEN date(@f) AND date(@t) ORDER BY date(a.assessment_date_local),a.id;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-dd"));using(SqliteDataReader rd=q.ExecuteReader())while(rd.Read())rows.Add(new IndirectTaxAssessmentRow{Id=rd.GetInt64(0),SourceDocumentId=rd.GetInt64(1),Code=rd.GetString(2),Direction=rd.GetString(3),CurrencyCode=rd.GetString(4),BaseMinor=rd.GetInt64(5),TaxMinor=rd.GetInt64(6),State=rd.GetString(7),AssessmentDateLocal=DateTime.Parse(rd.GetString(8))});}
            return rows;
        }
    }
}

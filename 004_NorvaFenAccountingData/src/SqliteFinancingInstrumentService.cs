/*
 * Registers financing instruments as drafts, records their versioned interest terms and moves a
 * draft to Active once terms cover its start date. Each public method opens its own connection and
 * runs every statement inside one transaction from
 * SqliteAccountingConnectionFactory.BeginImmediate, committing only at the end, so a thrown
 * exception leaves nothing written. Create supplies the instrument id that AddTerms and Activate
 * look rows up by.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
public sealed class SqliteFinancingInstrumentService
{
    private readonly IAccountingConnectionFactory _c;
    public SqliteFinancingInstrumentService(IAccountingConnectionFactory c){ _c=c??throw new ArgumentNullException(nameof(c)); }
    /// <summary>
    /// FinancingInstrumentPolicy.DemandDraft runs before any connection opens. Text fields are
    /// trimmed and the currency upper-cased, so " eur " is stored as "EUR"; dates become yyyy-MM-dd
    /// text, a blank memo becomes NULL, and the new row id comes from last_insert_rowid() in the
    /// same command.
    /// </summary>
    public long Create(FinancingInstrumentDraft d,long? user,DateTime utc)
    { FinancingInstrumentPolicy.DemandDraft(d); using(var c=_c.Open()) using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c))
      { long id; using(var z=c.CreateCommand()){ z.Transaction=t; z.CommandText="INSERT INTO financing_instruments(stable_uid,organization_id,code,name,kind,counterparty_id,currency_code,start_date_local,maturity_date_local,committed_principal_minor,state,memo,created_at_utc,created_by_user_id)VALUES(@u,@o,@code,@n,@k,@cp,@cur,@s,@m,@p,'Draft',@memo,@now,@by);SELECT last_insert_rowid();"; z.Parameters.AddWithValue("@u",d.StableUid.Trim());z.Parameters.AddWithValue("@o",d.OrganizationId);z.Parameters.AddWithValue("@code",d.Code.Trim());z.Parameters.AddWithValue("@n",d.Name.Trim());z.Parameters.AddWithValue("@k",FinancingInstrumentKinds.Demand(d.Kind));z.Parameters.AddWithValue("@cp",d.CounterpartyId);z.Parameters.AddWithValue("@cur",d.CurrencyCode.Trim().ToUpperInvariant());z.Parameters.AddWithValue("@s",d.StartDateLocal.ToString("yyyy-MM-dd"));z.Parameters.AddWithValue("@m",d.MaturityDateLocal.ToString("yyyy-MM-dd"));z.Parameters.AddWithValue("@p",d.CommittedPrincipalMinor);z.Parameters.AddWithValue("@memo",string.IsNullOrWhiteSpace(d.Memo)?(object)DBNull.Value:d.Memo.Trim());z.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));z.Parameters.AddWithValue("@by",(object?)user??DBNull.Value); id=Convert.ToInt64(z.ExecuteScalar()); }
        // The instrument also gets an analytic dimension value under the same stable UID, named
        // code and name joined by a dash, e.g. "L-01 — Term loan"; accrual documents reference it
        // through that UID. One row is inserted per matching 'FinancingInstrument' type, so zero
        // or several matches throw and roll back the instrument insert as well.
        using(var a=c.CreateCommand()){ a.Transaction=t; a.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name) SELECT id,@u,@n FROM analytic_dimension_types WHERE code='FinancingInstrument';"; a.Parameters.AddWithValue("@u",d.StableUid.Trim());a.Parameters.AddWithValue("@n",d.Code.Trim()+" — "+d.Name.Trim()); if(a.ExecuteNonQuery()!=1)throw new InvalidOperationException("FinancingInstrument analytic dimension type is missing."); }
        t.Commit(); return id; } }
    /// <summary>
    /// The next revision number is one past the instrument's highest, so the first is 1 and an
    /// instrument holding revisions 1 and 2 gets 3; the lookup shares the inserting transaction. A
    /// missing end date is stored as NULL, which the forecast treats as open-ended.
    /// </summary>
    public void AddTerms(FinancingTermsRevisionDraft d,long? user,DateTime utc)
    { FinancingTermsPolicy.Demand(d); using(var c=_c.Open()) using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c))
      { int n; using(var l=c.CreateCommand()){ l.Transaction=t; l.CommandText="SELECT COALESCE(MAX(revision_no),0)+1 FROM financing_terms_revisions WHERE instrument_id=@i;"; l.Parameters.AddWithValue("@i",d.InstrumentId); n=Convert.ToInt32(l.ExecuteScalar()); }
        using var c2=c.CreateCommand(); c2.Transaction=t; c2.CommandText="INSERT INTO financing_terms_revisions(stable_uid,instrument_id,revision_no,effective_from_local,effective_to_local,annual_rate_bps,day_count_basis,reason,created_at_utc,created_by_user_id)VALUES(@u,@i,@r,@f,@t,@bps,@basis,@reason,@now,@by);";
        c2.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c2.Parameters.AddWithValue("@i",d.InstrumentId);c2.Parameters.AddWithValue("@r",n);c2.Parameters.AddWithValue("@f",d.EffectiveFromLocal.ToString("yyyy-MM-dd"));c2.Parameters.AddWithValue("@t",d.EffectiveToLocal.HasValue?d.EffectiveToLocal.Value.ToString("yyyy-MM-dd"):(object)DBNull.Value);c2.Parameters.AddWithValue("@bps",d.AnnualRateBps);c2.Parameters.AddWithValue("@basis",d.DayCountBasis);c2.Parameters.AddWithValue("@reason",d.Reason.Trim());c2.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c2.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);c2.ExecuteNonQuery(); t.Commit(); } }
    /// <summary>
    /// At least one revision must start on or before the instrument's start date, compared through
    /// SQLite date(). For an unknown id the subquery is NULL, the count is 0 and this terms error
    /// is raised. The update then matches only a Draft row, so a second activation throws.
    /// </summary>
    public void Activate(long id,DateTime utc){ using(var c=_c.Open()) using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c)){ using(var z=c.CreateCommand()){z.Transaction=t;z.CommandText="SELECT COUNT(*) FROM financing_terms_revisions WHERE instrument_id=@i AND date(effective_from_local)<=date((SELECT start_date_local FROM financing_instruments WHERE id=@i));";z.Parameters.AddWithValue("@i",id);if(Convert.ToInt64(z.ExecuteScalar())<1)throw new InvalidOperationException("Financing instrument needs effective terms before activation.");}
 using(var g=c.CreateCommand()){g.Transaction=t;g.CommandText="UPDATE financing_instruments SET state='Active',activated_at_utc=@n WHERE id=@i AND state='Draft';";g.Parameters.AddWithValue("@i",id);g.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));if(g.ExecuteNonQuery()!=1)throw new InvalidOperationException("Draft financing instrument not found.");} t.Commit(); } }
} }

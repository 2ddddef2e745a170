/*
 * Inserts month-end checklist templates and their draft revisions into SQLite, returning each new
 * row id. Each call opens its own connection from the injected factory and gives the row a fresh
 * upper-case GUID as its stable uid. A template id from CreateTemplate is what CreateDraftRevision
 * takes as its template argument.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
 public sealed class SqliteMonthEndChecklistTemplateService { readonly IAccountingConnectionFactory _c; public SqliteMonthEndChecklistTemplateService(IAccountingConnectionFactory c){ _c=c??throw new ArgumentNullException(nameof(c)); }
 public long CreateTemplate(MonthEndChecklistTemplateDraft d,long? user,DateTime utc){ if(d==null||d.OrganizationId<=0||string.IsNullOrWhiteSpace(d.Name))throw new InvalidOperationException("Month-end checklist template draft is invalid."); using(var con=_c.Open()){using(var c=con.CreateCommand()){c.CommandText="INSERT INTO month_end_checklist_templates(stable_uid,organization_id,code,name,state,created_at_utc,created_by_user_id,updated_at_utc)VALUES(@u,@o,@c,@n,'Active',@now,@by,@now);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@o",d.OrganizationId);c.Parameters.AddWithValue("@c",MonthEndControlPolicy.DemandCode(d.Code));c.Parameters.AddWithValue("@n",d.Name.Trim());c.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);return Convert.ToInt64(c.ExecuteScalar());}}}
 /// <summary>
 /// Effective dates keep only the calendar day, so 2024-03-31 23:59 is stored as "2024-03-31". A
 /// null effective_to is stored as NULL.
 /// </summary>
 public long CreateDraftRevision(long template,int revisionNo,DateTime from,DateTime? to,long? user,DateTime utc){ if(template<=0||revisionNo<=0)throw new InvalidOperationException("Month-end checklist revision identity is invalid."); using(var con=_c.Open()){using(var c=con.CreateCommand()){c.CommandText="INSERT INTO month_end_checklist_revisions(stable_uid,template_id,revision_no,effective_from,effective_to,state,created_at_utc,created_by_user_id)VALUES(@u,@t,@r,@f,@to,'Draft',@n,@by);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@t",template);c.Parameters.AddWithValue("@r",revisionNo);c.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));c.Parameters.AddWithValue("@to",(object)(to==null?DBNull.Value:(object)to.Value.ToString("yyyy-MM-dd")));c.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);return Convert.ToInt64(c.ExecuteScalar());}}}
}}

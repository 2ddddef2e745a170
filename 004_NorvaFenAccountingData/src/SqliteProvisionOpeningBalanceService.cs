using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Evidence-only legacy provision opening balances, composed beside the usage service with the
    /// same document and posting dependencies; no caller uses a member of it yet.
    /// </summary>
    public sealed class SqliteProvisionOpeningBalanceService
    {
        private readonly IAccountingConnectionFactory _c; private readonly IAccountingDocumentRepository _docs; private readonly SqliteAccountingPostingService _posting;
        public SqliteProvisionOpeningBalanceService(IAccountingConnectionFactory c,IAccountingDocumentRepository d,SqliteAccountingPostingService p){_c=c??throw new ArgumentNullException("c");_docs=d??throw new ArgumentNullException("d");_posting=p??throw new ArgumentNullException("p");}
    }
}

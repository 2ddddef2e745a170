/*
 * Declares eight sealed services that each receive their dependencies in the constructor and keep
 * them in readonly fields. Every constructor throws ArgumentNullException for a null argument, so
 * a built instance always holds non-null dependencies. Apart from the constructors, each type
 * declares no members.
 */
using System;

namespace NorvaFen.Accounting.Data
{
    // The accounting runtime composes these provision and accrual services beside the others; no
    // screen or service of the program calls a member of them yet, so each holds only what it is
    // built with.
    public sealed class SqliteProvisionReadService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionReadService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
    /// <summary>
    /// Holds only the connection factory, checked for null.
    /// </summary>
    public sealed class SqliteProvisionPolicyService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionPolicyService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
    public sealed class SqliteProvisionReadinessService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionReadinessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
    public sealed class SqliteProvisionReconciliationService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
    public sealed class SqliteProvisionRevisionService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionRevisionService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
    /// <summary>
    /// Takes three dependencies, the connection factory, the document repository and the posting
    /// service. Each is checked for null in order, so the first null argument names itself in the
    /// exception.
    /// </summary>
    public sealed class SqliteProvisionOpeningBalanceService { private readonly IAccountingConnectionFactory _c; private readonly IAccountingDocumentRepository _docs; private readonly SqliteAccountingPostingService _posting; public SqliteProvisionOpeningBalanceService(IAccountingConnectionFactory c,IAccountingDocumentRepository d,SqliteAccountingPostingService p){_c=c??throw new ArgumentNullException(nameof(c));_docs=d??throw new ArgumentNullException(nameof(d));_posting=p??throw new ArgumentNullException(nameof(p));} }
    /// <summary>
    /// Like the provision services, it keeps only a connection factory that must not be null.
    /// </summary>
    public sealed class SqliteAccrualForecastService { private readonly IAccountingConnectionFactory _c; public SqliteAccrualForecastService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
    public sealed class SqliteAccrualHealthService { private readonly IAccountingConnectionFactory _c; public SqliteAccrualHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} }
}

using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    // Services that the desktop composition creates and keeps for the provision and accrual
    // screens; no caller uses a member of them yet, so each holds only its connection factory.
    public sealed class SqliteAccrualForecastService { private readonly IAccountingConnectionFactory _c; public SqliteAccrualForecastService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
    public sealed class SqliteAccrualHealthService { private readonly IAccountingConnectionFactory _c; public SqliteAccrualHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
    public sealed class SqliteProvisionPolicyService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionPolicyService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
    public sealed class SqliteProvisionRevisionService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionRevisionService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
    public sealed class SqliteProvisionReconciliationService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
    public sealed class SqliteProvisionReadService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionReadService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
    public sealed class SqliteProvisionReadinessService { private readonly IAccountingConnectionFactory _c; public SqliteProvisionReadinessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} }
}

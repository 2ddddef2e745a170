using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Resolves a role code to the one active account bound to it on the accounting date, on its own
    /// connection, through the same lookup the integration apply uses inside its transaction. No binding and overlapping bindings each throw.
    /// </summary>
    public sealed class SqliteAccountRoleResolver : IAccountRoleResolver
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountRoleResolver(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public AccountRoleResolution Resolve(long organizationId, string roleCode, DateTime accountingDateLocal)
        {
            using (SqliteConnection connection = _connections.Open())
                return new SqliteAtomicIntegrationApplicationService.TransactionAccountRoleLookup(connection, null, organizationId, accountingDateLocal).Resolve(roleCode);
        }
    }
}

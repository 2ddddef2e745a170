using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Resolves a role code to the one active account bound to it on the accounting date, on its own
    /// connection. No binding and overlapping bindings each throw.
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
            AccountRoleResolution selected = null;
            int count = 0;
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    @"SELECT
b.id,b.organization_id,b.role_code,b.account_id,b.effective_from,b.effective_to
FROM account_role_bindings b
JOIN accounts a ON a.id=b.account_id
WHERE b.organization_id=@organization
  AND b.role_code=@role
  AND b.effective_from<=@date
  AND (b.effective_to IS NULL OR b.effective_to>=@date)
  AND a.is_active=1
ORDER BY b.effective_from DESC,b.id DESC
LIMIT 2;";
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@role", roleCode);
                cmd.Parameters.AddWithValue("@date", accountingDateLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count++;
                        if (count == 1)
                        {
                            selected = new AccountRoleResolution
                            {
                                BindingId = reader.GetInt64(0),
                                OrganizationId = reader.GetInt64(1),
                                RoleCode = reader.GetString(2),
                                AccountId = reader.GetInt64(3),
                                EffectiveFrom = DateTime.ParseExact(reader.GetString(4), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                                EffectiveTo = reader.IsDBNull(5) ? (DateTime?)null : DateTime.ParseExact(reader.GetString(5), "yyyy-MM-dd", CultureInfo.InvariantCulture)
                            };
                        }
                    }
                }
            }
            if (count == 0)
                throw new InvalidOperationException("No active account binding for role '" + roleCode + "'.");
            if (count > 1)
                throw new InvalidOperationException("Overlapping account-role bindings detected for '" + roleCode + "'.");
            return selected;
        }
    }
}

/*
 * Manages the setting that turns payroll snapshot capture for the accounting exchange on or off in
 * app_meta. It also backfills snapshots for existing director payroll documents. The expected call
 * order is PreviewCount to show how many documents exist, then EnableAndPrepare with that count;
 * Disable only clears the flag. Every method except IsEnabled opens its own connection and runs
 * DirectorAccess.Demand for the actor inside the transaction before doing any work. Each write
 * method records an audit_log row in the same transaction as its change.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace NorvaFen.Infrastructure.Accounting;

public static class AccountingPayrollBridge
{
    /// <summary>
    /// Only the exact string "1" counts as enabled; a missing row comes back as null, which
    /// Convert.ToString turns into "", so it reads as disabled.
    /// </summary>
    public static bool IsEnabled()
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM app_meta WHERE key='accounting_payroll_snapshot_capture';";
        return Convert.ToString(command.ExecuteScalar()) == "1";
    }

    /// <summary>
    /// The transaction is never committed; it only gives the access check and the count one
    /// consistent read, and disposing it ends it. The result is meant to be passed back as
    /// expectedCount.
    /// </summary>
    public static int PreviewCount(NorvaFen.Models.User actor)
    {
        using var connection = Database.OpenConnection();
        using var transaction = connection.BeginTransaction(deferred: true);
        DirectorAccess.Demand(connection, transaction, actor?.Id ?? 0);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM director_payroll_documents;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public static void Disable(NorvaFen.Models.User actor)
    {
        using var connection = Database.OpenConnection();
        // The flag change and its audit row commit together, and only after the access check
        // passes. Snapshots already queued are left in place.
        using var transaction = Database.BeginWriteTransaction(connection);
        DirectorAccess.Demand(connection, transaction, actor?.Id ?? 0);
        using (var stopCommand = connection.CreateCommand())
        {
            stopCommand.Transaction = transaction;
            stopCommand.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('accounting_payroll_snapshot_capture','0');";
            stopCommand.ExecuteNonQuery();
        }
        using (var audit = connection.CreateCommand())
        {
            audit.Transaction = transaction;
            audit.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,details,created_at) VALUES(@u,'ACCOUNTING_PAYROLL_DISABLED','Accounting','Future snapshots disabled',@now);";
            audit.Parameters.AddWithValue("@u", actor.Id);
            audit.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            audit.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns the number of snapshots the outbox writer reported as enqueued. Any exception before
    /// Commit leaves everything unchanged: the flag, the snapshots and the audit row.
    /// </summary>
    public static int EnableAndPrepare(NorvaFen.Models.User actor, int expectedCount)
    {
        using var connection = Database.OpenConnection();
        using var transaction = Database.BeginWriteTransaction(connection);
        DirectorAccess.Demand(connection, transaction, actor?.Id ?? 0);
        using (var countCommand = connection.CreateCommand())
        {
            countCommand.Transaction = transaction;
            countCommand.CommandText = "SELECT COUNT(*) FROM director_payroll_documents;";
            int current = Convert.ToInt32(countCommand.ExecuteScalar());
            // Optimistic check against the preview. For example, a preview returned 5 and a
            // document was added since, so current is 6 and the call throws; the user is told the
            // list changed and to preview again.
            if (current != expectedCount) throw new InvalidOperationException("Список розрахунків змінився. Повторіть попередній перегляд.");
        }
        using (var exportMeta = connection.CreateCommand())
        {
            exportMeta.Transaction = transaction;
            exportMeta.CommandText = "SELECT value FROM app_meta WHERE key='accounting_outbox_capture';";
            // Only an explicit "0" blocks this step; a missing outbox key reads as "" and is
            // allowed.
            if (Convert.ToString(exportMeta.ExecuteScalar()) == "0") throw new InvalidOperationException("Спочатку увімкніть загальний обмін із Бухгалтерією.");
        }
        using (var enableCommand = connection.CreateCommand())
        {
            enableCommand.Transaction = transaction;
            // The flag is set before the backfill so both land in the same transaction.
            enableCommand.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('accounting_payroll_snapshot_capture','1');";
            enableCommand.ExecuteNonQuery();
        }
        // Ids are collected in id order and the reader is closed before the writer issues more
        // commands on this connection and transaction.
        var ids = new List<long>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT id FROM director_payroll_documents ORDER BY id;";
            using var reader = read.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt64(0));
        }
        int written = 0;
        foreach (long id in ids)
        {
            // Only ids for which the writer returns true are counted. With 5 ids and two false
            // results, written is 3.
            if (AccountingOutboxWriter.EnqueuePayrollSnapshot(connection, transaction, id))
                written++;
        }
        using (var audit = connection.CreateCommand())
        {
            audit.Transaction = transaction;
            audit.CommandText =
                @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@u,'ACCOUNTING_PAYROLL_PREPARED','Accounting',NULL,@d,@now);";
            audit.Parameters.AddWithValue("@u", actor.Id);
            audit.Parameters.AddWithValue("@d", "Payroll snapshots=" + written);
            audit.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            audit.ExecuteNonQuery();
        }
        transaction.Commit();
        return written;
    }
}

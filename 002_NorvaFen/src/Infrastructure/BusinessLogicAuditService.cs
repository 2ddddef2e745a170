/*
 * Runs a fixed list of SQL checks against the working SQLite database, opened read-only, and turns
 * each returned row into an issue. Each rule's query yields an entity label and a detail text and
 * carries a critical flag. CheckWorkingDatabase runs the rules in order on one connection, caps
 * each rule at 500 rows, and can write the findings to a timestamped text file in the log
 * directory. The report's counts and display text are computed from the issue list each time they
 * are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    public sealed class BusinessLogicAuditIssue
    {
        public string Code { get; set; } = string.Empty;
        public string Entity { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public bool IsCritical { get; set; }
        public string Severity => IsCritical ? "Critical" : "Warning";
    }

    public sealed class BusinessLogicAuditReport
    {
        public List<BusinessLogicAuditIssue> Issues { get; } = new List<BusinessLogicAuditIssue>();
        /// <summary>
        /// Recomputed on every access, so it always matches the current list.
        /// </summary>
        public int CriticalCount => Issues.Count(x => x.IsCritical);
        /// <summary>
        /// Also true when the database file is missing, because the check then returns an empty
        /// report.
        /// </summary>
        public bool IsClean => Issues.Count == 0;
        public string ReportPath { get; set; } = string.Empty;

        public string ToDisplayText()
        {
            return IsClean ? LocalizationService.T("Аудит бізнес-логіки: аномалій не знайдено.")
                : LocalizationService.T("Аудит бізнес-логіки") + ": " + Issues.Count + " " + LocalizationService.T("аномалій") + ", " + CriticalCount + " " + LocalizationService.T("критичних") + ".";
        }
    }

    /// <summary>
    /// Read-only cross-checks of the working database: documents against their lines, payments
    /// and returns, stock, cash shifts and debts. Nothing is changed.
    /// </summary>
    public sealed class BusinessLogicAuditService
    {
        /// <summary>
        /// Every query must return its label in column 0 and its details in column 1, and must end
        /// without a semicolon or LIMIT, since " LIMIT 500;" is appended. Stored values are cast to
        /// REAL before summing. Money checks allow 0.011, e.g. a total of 100.00 against lines of
        /// 99.99 passes but 99.98 is flagged; quantity checks allow 0.0005. Only posted returns
        /// count against a sale item, and supplier amounts are rounded to two places before
        /// summing.
        /// </summary>
        private static readonly (string Code, bool Critical, string Sql)[] Rules =
        {
            ("SALE_ITEMS_TOTAL", true, @"SELECT 'Чек #'||s.id||' '||s.number, 'сума '||s.total_amount||', рядки '||COALESCE((SELECT SUM(line_total) FROM sale_items i WHERE i.sale_id=s.id),0)
FROM sales s WHERE s.status='Posted' AND ABS(CAST(s.total_amount AS REAL)-COALESCE((SELECT SUM(CAST(line_total AS REAL)) FROM sale_items i WHERE i.sale_id=s.id),0))>0.011"),
            ("SALE_PAYMENTS_TOTAL", false, @"SELECT 'Чек #'||s.id||' '||s.number, 'сума '||s.total_amount||', оплати '||COALESCE((SELECT SUM(amount) FROM payments p WHERE p.sale_id=s.id),0)
FROM sales s WHERE s.status='Posted' AND ABS(CAST(s.total_amount AS REAL)-COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM payments p WHERE p.sale_id=s.id),0))>0.011"),
            ("SALE_WITHOUT_ITEMS", true, "SELECT 'Чек #'||s.id||' '||s.number, 'проведений чек без позицій' FROM sales s WHERE s.status='Posted' AND NOT EXISTS(SELECT 1 FROM sale_items i WHERE i.sale_id=s.id)"),
            ("RETURN_EXCEEDS_SALE", true, @"SELECT 'Позиція чека #'||i.id, 'продано '||i.quantity||', повернено '||SUM(r.quantity) FROM sale_return_items r JOIN sale_returns sr ON sr.id=r.return_id AND sr.status='Posted'
JOIN sale_items i ON i.id=r.sale_item_id GROUP BY i.id HAVING SUM(CAST(r.quantity AS REAL))>CAST(i.quantity AS REAL)+0.0005"),
            ("NEGATIVE_STOCK", false, @"SELECT 'Товар #'||p.id||' '||p.name||' склад #'||m.warehouse_id, 'залишок '||SUM(m.quantity) FROM stock_movements m JOIN products p ON p.id=m.product_id
GROUP BY m.product_id,m.warehouse_id HAVING SUM(CAST(m.quantity AS REAL))<-0.0005"),
            ("SUPPLIER_OVERPAY", false, @"SELECT 'Постачальник #'||s.id||' '||s.name, 'оплачено '||paid||', закуплено '||bought FROM (SELECT s.id,s.name,
COALESCE((SELECT SUM(ROUND(CAST(ps.total_cost AS REAL),2)) FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE p.supplier_id=s.id AND ps.status='Posted'),0) bought,
COALESCE((SELECT SUM(ROUND(CAST(amount AS REAL),2)) FROM supplier_payments sp WHERE sp.supplier_id=s.id),0) paid FROM suppliers s) s WHERE paid>bought+0.005"),
            ("PURCHASE_SESSION_TOTAL", false, @"SELECT 'Сесія #'||s.id||' '||s.number, 'сума '||s.total_cost||', рядки '||COALESCE((SELECT SUM(line_total) FROM purchase_items i WHERE i.session_id=s.id),0)
FROM purchase_sessions s WHERE s.status='Posted' AND ABS(CAST(s.total_cost AS REAL)-COALESCE((SELECT SUM(CAST(line_total AS REAL)) FROM purchase_items i WHERE i.session_id=s.id),0))>0.011"),
            ("CASH_SHIFT_MULTIPLE_OPEN", true, "SELECT 'Каса #'||cash_register_id, COUNT(*)||' відкритих змін' FROM cash_shifts WHERE status='Open' GROUP BY cash_register_id HAVING COUNT(*)>1"),
            ("CASH_SHIFT_NEGATIVE_BALANCE", false, @"SELECT 'Зміна #'||s.id, 'очікувано '||(CAST(s.opening_balance AS REAL)+COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM cash_movements m WHERE m.cash_shift_id=s.id),0))
FROM cash_shifts s WHERE CAST(s.opening_balance AS REAL)+COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM cash_movements m WHERE m.cash_shift_id=s.id),0)<-0.005"),
            ("CUSTOMER_DEBT_NEGATIVE", false, @"SELECT 'Покупець #'||c.id||' '||c.name, 'борг '||SUM(d.amount)
FROM customer_debt_transactions d JOIN customers c ON c.id=d.customer_id GROUP BY c.id HAVING SUM(CAST(d.amount AS REAL))<-0.005")
        };

        /// <summary>
        /// Any SQL error propagates to the caller, and the connection is still disposed.
        /// </summary>
        public BusinessLogicAuditReport CheckWorkingDatabase(bool writeReport)
        {
            var report = new BusinessLogicAuditReport();
            // With no database file the report comes back empty, and no report file is written
            // even when requested.
            if (!File.Exists(Database.EffectiveDatabasePath)) return report;
            // ReadOnly mode keeps the audit from changing data; without pooling, disposing the
            // connection really closes the file.
            var builder = new SqliteConnectionStringBuilder { DataSource = Database.EffectiveDatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false, Cache = SqliteCacheMode.Private };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                foreach (var rule in Rules)
                    using (var command = connection.CreateCommand())
                    {
                        // The limit applies to the outer query, after any GROUP BY and HAVING, so
                        // the ten rules return at most 5,000 issues in all.
                        command.CommandText = rule.Sql + " LIMIT 500;";
                        // Convert.ToString turns a NULL column into an empty string. The trailing
                        // space on Entity lets the report line read as entity, dash, details.
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                                report.Issues.Add(new BusinessLogicAuditIssue { Code = rule.Code, IsCritical = rule.Critical, Entity = Convert.ToString(reader.GetValue(0)) + " ", Details = Convert.ToString(reader.GetValue(1)) });
                    }
            }
            if (writeReport)
            {
                var text = new StringBuilder(report.ToDisplayText()).AppendLine();
                foreach (BusinessLogicAuditIssue issue in report.Issues) text.AppendLine(issue.Severity + " " + issue.Code + ": " + issue.Entity + "— " + issue.Details);
                // The file name uses local time to the second.
                report.ReportPath = Path.Combine(AppPaths.LogDirectory, "business-audit-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // The file is written as UTF-8 with no byte-order mark.
                File.WriteAllText(report.ReportPath, text.ToString(), new UTF8Encoding(false));
            }
            return report;
        }
    }
}

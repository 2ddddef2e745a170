/*
 * Feeds three small semicolon-delimited bank statements through BankStatementCsvParser and asserts
 * the resulting previews. It then checks the attention and posted counters of a hand-built bank
 * workbench. Each case is parsed from UTF-8 bytes with a file name and a source label, and a
 * failed assertion throws InvalidOperationException and ends Run.
 */
using System;
using System.Linq;
using System.Text;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV394SelfTest
{
    public static void Run()
    {
        Check(
            AccountingBuildIdentity.IsCheckpointAtLeast("0.394"),
            "Interactive bank-statement checkpoint identity is missing.");
        // The first row uses a comma decimal and a quoted purpose that contains the delimiter, and
        // the second uses a dot decimal with a minus sign. So 1250,00 must become 125000 minor of
        // income, -300.25 must become 30025 minor of expense, and the statement range must span
        // both dates.
        const string csv =
            "Дата;Сума;Валюта;Контрагент;IBAN контрагента;Призначення;ID операції\r\n" +
            "29.08.2026;1250,00;UAH;Покупець;UA111111111111111111111111111;\"Оплата; договір 7\";TX-1\r\n" +
            "30.08.2026;-300.25;UAH;Постачальник;UA222222222222222222222222222;Оплата рахунку;TX-2\r\n";
        BankStatementCsvPreview preview =
            new BankStatementCsvParser().Parse(
                Encoding.UTF8.GetBytes(csv),
                "test.csv",
                "Self-test");
        Check(
            preview.CanImport
            && preview.ValidCount == 2
            && preview.InvalidCount == 0
            && preview.IncomeMinor == 125000L
            && preview.ExpenseMinor == 30025L
            && preview.StatementFromLocal == new DateTime(2026, 8, 29)
            && preview.StatementToLocal == new DateTime(2026, 8, 30)
            && !preview.ValidLines().Any(x => x.ExactSourceSha256.Length != 64),
            "CSV preview normalization failed.");
        // This statement has no signed amount column: 10,00 in the debit column with an empty
        // credit must give one Expense line of 1000 minor.
        const string debitCreditCsv =
            "Дата;Дебет;Кредит;Валюта;Призначення\n" +
            "29.08.2026;10,00;;UAH;Комісія банку\n";
        BankStatementCsvPreview debitCredit =
            new BankStatementCsvParser().Parse(
                Encoding.UTF8.GetBytes(debitCreditCsv),
                "debit.csv",
                "Self-test");
        Check(
            debitCredit.CanImport
            && debitCredit.ValidLines().Single().Direction == "Expense"
            && debitCredit.ExpenseMinor == 1000L,
            "Debit/credit CSV normalization failed.");
        // The single row, with amount 1.234, is expected to fail, which must make the whole
        // preview non-importable and leave a non-blank error on that row.
        const string invalidCsv =
            "Дата;Сума;Валюта\n" +
            "29.08.2026;1.234;UAH\n";
        BankStatementCsvPreview invalid =
            new BankStatementCsvParser().Parse(
                Encoding.UTF8.GetBytes(invalidCsv),
                "invalid.csv",
                "Self-test");
        Check(
            !invalid.CanImport
            && invalid.InvalidCount == 1
            && !string.IsNullOrWhiteSpace(invalid.Rows[0].Error),
            "Invalid CSV row was not fail-closed.");
        // The expected counts mean an Imported line needs attention, while a Posted line with
        // verified evidence counts as posted and not as attention.
        var workbench = new BankWorkbenchSnapshot();
        workbench.Lines.Add(new BankWorkbenchLine { LineState = "Imported" });
        workbench.Lines.Add(new BankWorkbenchLine
        {
            LineState = "Posted",
            HasVerifiedEvidence = true,
        });
        Check(
            workbench.AttentionCount == 1 && workbench.PostedCount == 1,
            "Bank workbench attention policy failed.");
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}

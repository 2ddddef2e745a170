using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>One data row of a bank CSV: the normalized line, or the reason it was refused.</summary>
    public sealed class BankStatementCsvRow
    {
        public int RowNo { get; set; }
        public string RawText { get; set; }
        public BankStatementLineDraft Line { get; set; }
        public string Error { get; set; }
        public bool IsValid { get { return Line != null && string.IsNullOrEmpty(Error); } }
    }

    /// <summary>
    /// What a bank CSV would import. Nothing is stored from it unless every row is valid.
    /// </summary>
    public sealed class BankStatementCsvPreview
    {
        public string FileName { get; set; }
        public string SourceName { get; set; }
        public string FileSha256 { get; set; }
        public string Error { get; set; }
        public List<BankStatementCsvRow> Rows { get; } = new List<BankStatementCsvRow>();
        public int ValidCount { get { return Rows.Count(x => x.IsValid); } }
        public int InvalidCount { get { return Rows.Count(x => !x.IsValid); } }
        public bool CanImport { get { return string.IsNullOrEmpty(Error) && ValidCount > 0 && InvalidCount == 0; } }
        public long IncomeMinor { get { return ValidLines().Where(x => x.Direction == "Income").Sum(x => x.AmountMinor); } }
        public long ExpenseMinor { get { return ValidLines().Where(x => x.Direction == "Expense").Sum(x => x.AmountMinor); } }
        public DateTime? StatementFromLocal { get { return ValidCount == 0 ? (DateTime?)null : ValidLines().Min(x => x.TransactionDateLocal.Date); } }
        public DateTime? StatementToLocal { get { return ValidCount == 0 ? (DateTime?)null : ValidLines().Max(x => x.TransactionDateLocal.Date); } }

        public List<BankStatementLineDraft> ValidLines() { return Rows.Where(x => x.IsValid).Select(x => x.Line).ToList(); }

        public BankStatementImportDraft BuildImport(long organizationId, long bankAccountId)
        {
            if (!CanImport) throw new InvalidOperationException("Виписка містить помилки; імпорт можливий лише коли всі рядки валідні.");
            return new BankStatementImportDraft
            {
                OrganizationId = organizationId,
                BankAccountId = bankAccountId,
                SourceName = SourceName,
                SourceFileName = FileName,
                SourceFileSha256 = FileSha256,
                StatementFromLocal = StatementFromLocal,
                StatementToLocal = StatementToLocal
            };
        }
    }

    /// <summary>
    /// Reads a bank statement exported as CSV/TXT (UTF-8, separator ';', ',' or tab, quoted fields)
    /// with a header row. Amounts come either as one signed column (Сума) or as Дебет (expense) and
    /// Кредит (income); each amount has at most two decimals.
    /// </summary>
    public sealed class BankStatementCsvParser
    {
        private static readonly string[] DateFormats = { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy" };

        public BankStatementCsvPreview Parse(byte[] content, string fileName, string sourceName)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            var preview = new BankStatementCsvPreview { FileName = System.IO.Path.GetFileName(fileName ?? ""), SourceName = sourceName, FileSha256 = Sha256(content) };
            string text = new UTF8Encoding(false).GetString(content).TrimStart('\uFEFF');
            List<string> lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).Where(x => x.Trim().Length != 0).ToList();
            if (lines.Count == 0) { preview.Error = "Файл порожній."; return preview; }
            char separator = new[] { ';', '\t', ',' }.OrderByDescending(x => lines[0].Count(c => c == x)).First();
            List<string> header = Split(lines[0], separator).Select(x => x.Trim().ToLowerInvariant()).ToList();
            int date = header.IndexOf("дата"), amount = header.IndexOf("сума"), debit = header.IndexOf("дебет"), credit = header.IndexOf("кредит");
            int currency = header.IndexOf("валюта"), name = header.IndexOf("контрагент"), iban = header.IndexOf("iban контрагента"), purpose = header.IndexOf("призначення"), id = header.IndexOf("id операції");
            if (date < 0 || (amount < 0 && debit < 0 && credit < 0)) { preview.Error = "Заголовок має містити колонки «Дата» і «Сума» або «Дебет»/«Кредит»."; return preview; }
            for (int i = 1; i < lines.Count; i++)
            {
                var row = new BankStatementCsvRow { RowNo = i, RawText = lines[i] };
                preview.Rows.Add(row);
                try
                {
                    List<string> cells = Split(lines[i], separator);
                    Func<int, string> cell = index => index >= 0 && index < cells.Count ? cells[index].Trim() : "";
                    DateTime day;
                    if (!DateTime.TryParseExact(cell(date), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) throw new FormatException("Невірна дата «" + cell(date) + "».");
                    long signed;
                    if (amount >= 0) signed = ParseMinor(cell(amount));
                    else
                    {
                        long expense = cell(debit).Length == 0 ? 0 : ParseMinor(cell(debit)), income = cell(credit).Length == 0 ? 0 : ParseMinor(cell(credit));
                        if ((expense != 0) == (income != 0)) throw new FormatException("Має бути заповнений рівно один із «Дебет» або «Кредит».");
                        signed = income != 0 ? Math.Abs(income) : -Math.Abs(expense);
                    }
                    if (signed == 0) throw new FormatException("Сума операції не може бути нульовою.");
                    string currencyCode = cell(currency).ToUpperInvariant();
                    if (currencyCode.Length != 3) throw new FormatException("Невірна валюта «" + currencyCode + "».");
                    row.Line = new BankStatementLineDraft
                    {
                        RowNo = i,
                        ExternalTransactionId = Blank(cell(id)),
                        TransactionDateLocal = day,
                        Direction = signed > 0 ? "Income" : "Expense",
                        AmountMinor = Math.Abs(signed),
                        CurrencyCode = currencyCode,
                        CounterpartyName = Blank(cell(name)),
                        CounterpartyIban = Blank(cell(iban).Replace(" ", "").ToUpperInvariant()),
                        Purpose = Blank(cell(purpose)),
                        ExactSourceSha256 = Sha256(Encoding.UTF8.GetBytes(lines[i]))
                    };
                }
                catch (Exception error) when (error is FormatException || error is OverflowException) { row.Error = "Рядок " + i + ": " + error.Message; }
            }
            if (preview.Rows.Count == 0) preview.Error = "Файл не містить операцій.";
            return preview;
        }

        /// <summary>A signed amount with a comma or dot decimal and at most two decimals, in minor units.</summary>
        public static long ParseMinor(string value)
        {
            string text = (value ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
            int dot = text.LastIndexOf('.');
            if (text.Length == 0 || text.IndexOf('.') != dot || (dot >= 0 && text.Length - dot - 1 > 2)) throw new FormatException("Невірна сума «" + value + "».");
            decimal amount;
            if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)) throw new FormatException("Невірна сума «" + value + "».");
            return decimal.ToInt64(amount * 100m);
        }

        private static List<string> Split(string line, char separator)
        {
            var cells = new List<string>(); var current = new StringBuilder(); bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == separator && !quoted) { cells.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            cells.Add(current.ToString());
            return cells;
        }

        private static string Blank(string value) { return string.IsNullOrWhiteSpace(value) ? null : value; }

        private static string Sha256(byte[] content)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(content).Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}

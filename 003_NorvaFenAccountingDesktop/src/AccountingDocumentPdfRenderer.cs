/*
 * Turns a frozen print snapshot of an accounting document into PDF bytes with MigraDoc and
 * PdfSharp. Render checks the snapshot, has BuildDocument lay out one A4 section, renders it,
 * stamps PDF metadata and saves to memory. BuildDocument fills the header, requisites, each
 * non-empty detail table, the total, journal, evidence and signature blocks, and a closing notice.
 * It reads only the snapshot, its attachment list and the timestamp passed in. All text goes
 * through Safe, which blanks missing values and strips control characters, so null fields print as
 * empty cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Детерминированный renderer контролируемой печатной формы на MigraDoc/PdfSharp.
    /// Шрифт Arial является типографской настройкой рендеринга; данные печатаются из
    /// зафиксированного snapshot без чтения текущей бизнес-сущности.
    /// </summary>
    public sealed class AccountingDocumentPdfRenderer
    {
        /// <summary>
        /// Every paragraph, table and formatted run sets this font explicitly, and the Normal style
        /// sets it too, so one change here restyles the whole form.
        /// </summary>
        private const string FontName = "Arial";

        /// <summary>
        /// Returns the PDF bytes, the rendered page count and a file name from the print policy;
        /// generatedAtUtc is the only time source, used for metadata and the printed notice.
        /// </summary>
        public AccountingDocumentRenderedPdf Render(AccountingDocumentPrintSnapshot snapshot, DateTime generatedAtUtc)
        {
            // A snapshot without its Document cannot be rendered, so both cases report the
            // snapshot argument.
            if (snapshot == null || snapshot.Document == null)
                throw new ArgumentNullException(nameof(snapshot));

            // The source hash is printed in every page footer, so it must be present and exactly
            // 64 characters long, the length of a hex-encoded SHA-256 digest.
            if (string.IsNullOrWhiteSpace(snapshot.SourceSha256) || snapshot.SourceSha256.Length != 64)
                throw new InvalidOperationException("Source SHA-256 is required for PDF rendering.");

            AccountingDocumentDetail d = snapshot.Document;
            // The time is converted to UTC once here, so the notice text and the metadata show the
            // same instant.
            Document document = BuildDocument(snapshot, generatedAtUtc.ToUniversalTime());
            // Unicode: text goes out as glyph ids with a ToUnicode map, so Cyrillic survives.
            PdfDocumentRenderer renderer = new PdfDocumentRenderer(true) { Document = document };
            // RenderDocument must run before PdfDocument is touched, because the metadata and
            // PageCount below are read from the PdfSharp document it produces.
            renderer.RenderDocument();
            // The PDF title repeats the MigraDoc title built in BuildDocument: a localized
            // document type, a space, then the raw document number.
            renderer.PdfDocument.Info.Title = DocumentTitle(d) + " " + d.DocumentNumber;
            renderer.PdfDocument.Info.Author = Coalesce(d.OrganizationLegalName, d.OrganizationName);
            renderer.PdfDocument.Info.Subject = "NorvaFen Бухгалтерія - незмінна друкована форма";
            renderer.PdfDocument.Info.Keywords = "NorvaFen, Accounting, " + d.DocumentType + ", SHA-256";
            renderer.PdfDocument.Info.Creator = "NorvaFen Бухгалтерія v0.402";
            // Both PDF dates come from the parameter rather than the clock, so re-rendering the
            // same snapshot with the same time gives the same dates.
            renderer.PdfDocument.Info.CreationDate = generatedAtUtc.ToUniversalTime();
            renderer.PdfDocument.Info.ModificationDate = generatedAtUtc.ToUniversalTime();
            // The page count is taken after rendering, when page and total-page fields have
            // already been laid out.
            int pages = renderer.PdfDocument.PageCount;
            using (MemoryStream stream = new MemoryStream())
            {
                // The false argument keeps the stream open after Save, so ToArray can still read
                // the bytes inside the using block.
                renderer.PdfDocument.Save(stream, false);
                return new AccountingDocumentRenderedPdf
                {
                    Bytes = stream.ToArray(),
                    PageCount = pages,
                    OutputFileName = AccountingDocumentPrintPolicy.OutputFileName(d)
                };
            }
        }

        /// <summary>
        /// Builds the complete MigraDoc object model in reading order; every block goes into one
        /// section, so page breaks fall wherever the content overflows.
        /// </summary>
        private static Document BuildDocument(AccountingDocumentPrintSnapshot snapshot, DateTime generatedAtUtc)
        {
            AccountingDocumentDetail d = snapshot.Document;
            Document doc = new Document();
            doc.Info.Title = DocumentTitle(d) + " " + d.DocumentNumber;
            // The Normal style sets the base font, size and paragraph spacing that paragraphs fall
            // back to when they do not set their own.
            MigraDocCore.DocumentObjectModel.Style normal = doc.Styles["Normal"];
            normal.Font.Name = FontName;
            normal.Font.Size = 8.5;
            normal.ParagraphFormat.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(2);
            Section section = doc.AddSection();
            // Portrait A4 is 21 cm wide; the 1.35 cm side margins leave 18.3 cm, and each table
            // below is at most 17 cm wide so it fits.
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Portrait;
            section.PageSetup.TopMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.25);
            section.PageSetup.BottomMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.35);
            section.PageSetup.LeftMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.35);
            section.PageSetup.RightMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.35);

            // The primary footer repeats on every page and carries the source hash, so each
            // printed page can be matched to the snapshot it came from.
            Paragraph footer = section.Footers.Primary.AddParagraph();
            footer.Format.Font.Name = FontName;
            footer.Format.Font.Size = 6.5;
            footer.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.DimGray;
            footer.Format.Alignment = ParagraphAlignment.Center;
            footer.AddText("NorvaFen Бухгалтерія | Шаблон GeneralUa v1 | Source SHA-256: " + snapshot.SourceSha256 + " | Сторінка ");
            // The page and page-count fields are filled in during rendering, giving text like
            // "page 2 of 3" in the footer's language.
            footer.AddPageField();
            footer.AddText(" з ");
            footer.AddNumPagesField();

            Paragraph stamp = section.AddParagraph();
            stamp.Format.Alignment = ParagraphAlignment.Right;
            stamp.Format.Font.Name = FontName;
            stamp.Format.Font.Size = 7;
            stamp.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.DimGray;
            stamp.AddText("NorvaFen Бухгалтерія - контрольована друкована форма");

            Paragraph title = section.AddParagraph();
            title.Format.Alignment = ParagraphAlignment.Center;
            title.Format.SpaceBefore = MigraDocCore.DocumentObjectModel.Unit.FromPoint(4);
            title.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(2);
            // The title is upper-cased with the invariant culture, so Cyrillic letters are
            // capitalized the same way on every machine.
            FormattedText titleText = title.AddFormattedText(DocumentTitle(d).ToUpperInvariant(), TextFormat.Bold);
            titleText.Font.Name = FontName;
            titleText.Font.Size = 15;

            Paragraph number = section.AddParagraph();
            number.Format.Alignment = ParagraphAlignment.Center;
            number.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(5);
            // Dates use a fixed dd.MM.yyyy pattern with the invariant culture, so the output does
            // not depend on the machine locale.
            FormattedText numberText = number.AddFormattedText("№ " + Safe(d.DocumentNumber) + " від " + d.DocumentDateLocal.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), TextFormat.Bold);
            numberText.Font.Name = FontName;
            numberText.Font.Size = 11;

            Paragraph status = section.AddParagraph();
            status.Format.Alignment = ParagraphAlignment.Center;
            status.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(7);
            FormattedText statusText = status.AddFormattedText(StatusText(d.Status), TextFormat.Bold);
            statusText.Font.Name = FontName;
            statusText.Font.Size = 10;
            // Only the raw values "Posted" and "Draft" get green and orange; every other status,
            // including unknown ones, prints dark red.
            statusText.Font.Color = d.Status == "Posted" ? MigraDocCore.DocumentObjectModel.Colors.DarkGreen : (d.Status == "Draft" ? MigraDocCore.DocumentObjectModel.Colors.DarkOrange : MigraDocCore.DocumentObjectModel.Colors.DarkRed);

            AddHeading(section, "Організація та реквізити");
            Table info = section.AddTable();
            SetupTable(info);
            info.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(4.1));
            info.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(12.9));
            // AddKeyValue skips rows whose value is blank, so this table shows only the requisites
            // that are filled in.
            AddKeyValue(info, "Організація", Coalesce(d.OrganizationLegalName, d.OrganizationName));
            // Legal form and tax id are joined as "form / id"; if one is blank the other is shown
            // alone, and if both are blank the row is left out.
            AddKeyValue(info, "Форма / код", JoinNonEmpty(LegalFormText(d.OrganizationLegalForm), d.OrganizationTaxId));
            AddKeyValue(info, "ПДВ", d.OrganizationVatNumber);
            AddKeyValue(info, "Юридична адреса", d.OrganizationLegalAddress);
            AddKeyValue(info, "Облікова дата", d.AccountingDateLocal.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
            AddKeyValue(info, "Контрагент", JoinNonEmpty(Coalesce(d.CounterpartyLegalName, d.CounterpartyName), d.CounterpartyTaxId));
            AddKeyValue(info, "Договір", d.ContractNumber);
            AddKeyValue(info, "Джерело / склад", JoinNonEmpty(SourceKindText(d.SourceKind), d.WarehouseStableUid));
            AddKeyValue(info, "Примітка", d.Memo);

            // Each detail table is added only when its collection has items, so a document of one
            // kind shows just its own sections.
            if (d.Lines.Count > 0) AddGoods(section, d);
            if (d.Payments.Count > 0) AddPayments(section, d);
            if (d.Components.Count > 0) AddComponents(section, d);
            if (d.DirectLines.Count > 0) AddDirectLines(section, d);

            AddHeading(section, "Підсумок");
            Paragraph total = section.AddParagraph();
            total.Format.Alignment = ParagraphAlignment.Right;
            total.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(8);
            // The total is always printed and uses the document currency, even when no detail
            // tables were added.
            FormattedText totalText = total.AddFormattedText("Разом: " + Money(d.TotalMinor, d.CurrencyCode), TextFormat.Bold);
            totalText.Font.Name = FontName;
            totalText.Font.Size = 12;

            if (d.JournalEntries.Count > 0) AddJournal(section, d);
            // A null attachment list is replaced by an empty one, so the evidence block still
            // shows a count of 0.
            AddEvidence(section, d, snapshot.Attachments ?? new List<AccountingDocumentAttachment>());
            AddSignatures(section, d);

            Paragraph notice = section.AddParagraph();
            notice.Format.SpaceBefore = MigraDocCore.DocumentObjectModel.Unit.FromPoint(8);
            notice.Format.Font.Name = FontName;
            notice.Format.Font.Size = 6.5;
            notice.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.DimGray;
            // The "u" format prints the UTC time as "yyyy-MM-dd HH:mm:ssZ" in invariant form, so
            // the notice text is the same on any locale.
            notice.AddText("Внутрішня бухгалтерська друкована форма. Вона відтворює зафіксований стан даних NorvaFen Бухгалтерії та не замінює регламентовану форму, податкову накладну або перевірку КЕП, якщо закон чи договір вимагає окремий документ. Сформовано UTC: " + generatedAtUtc.ToString("u", CultureInfo.InvariantCulture) + ". Stable UID: " + Safe(d.StableUid) + ".");
            return doc;
        }

        /// <summary>
        /// Lists goods lines by line number; a line with no unit price gets an empty price cell,
        /// while the line total is always formatted.
        /// </summary>
        private static void AddGoods(Section section, AccountingDocumentDetail d)
        {
            AddHeading(section, "Товари / зміст операції");
            Table t = section.AddTable();
            SetupTable(t);
            // These seven widths add up to 15.7 cm; AddHeader and AddRow below each pass exactly
            // seven values to match them.
            double[] widths = { 0.7, 2.5, 5.2, 1.1, 1.6, 2.2, 2.4 };
            foreach (double w in widths) t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(w));
            AddHeader(t, "№", "Код", "Назва", "Од.", "Кількість", "Ціна", "Сума");
            // Lines are sorted by LineNo, so the printed order does not depend on the order they
            // were stored in the snapshot.
            foreach (AccountingDocumentDetailLine l in d.Lines.OrderBy(x => x.LineNo))
            {
                AddRow(t,
                    l.LineNo.ToString(CultureInfo.InvariantCulture),
                    l.ExternalProductKey,
                    l.ProductName,
                    l.UnitCode,
                    l.QuantityDecimal,
                    l.UnitPriceMinor.HasValue ? Money(l.UnitPriceMinor.Value, d.CurrencyCode) : string.Empty,
                    Money(l.LineTotalMinor, d.CurrencyCode));
            }
        }

        /// <summary>
        /// Lists payments by line number; the analytics cell joins dimension type and value uid as
        /// "type / uid".
        /// </summary>
        private static void AddPayments(Section section, AccountingDocumentDetail d)
        {
            AddHeading(section, "Оплати");
            Table t = section.AddTable();
            SetupTable(t);
            double[] widths = { 0.8, 4.2, 3.0, 4.5, 4.5 };
            foreach (double w in widths) t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(w));
            AddHeader(t, "№", "Тип", "Сума", "Аналітика", "Примітка");
            // Each row passes five values, matching the five columns; AddRow fills cells by
            // position.
            foreach (AccountingDocumentDetailPayment p in d.Payments.OrderBy(x => x.LineNo))
            {
                AddRow(t, p.LineNo.ToString(CultureInfo.InvariantCulture), p.PaymentType, Money(p.AmountMinor, d.CurrencyCode),
                    JoinNonEmpty(p.DimensionTypeCode, p.DimensionValueStableUid), p.Memo);
            }
        }

        /// <summary>
        /// Lists amount components sorted by code.
        /// </summary>
        private static void AddComponents(Section section, AccountingDocumentDetail d)
        {
            AddHeading(section, "Компоненти суми");
            Table t = section.AddTable();
            SetupTable(t);
            double[] widths = { 4.0, 3.0, 5.0, 5.0 };
            foreach (double w in widths) t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(w));
            AddHeader(t, "Код", "Сума", "Аналітика", "Примітка");
            // Ordinal comparison sorts codes by their character values, so the order is the same
            // under every culture.
            foreach (AccountingDocumentDetailComponent c in d.Components.OrderBy(x => x.Code, StringComparer.Ordinal))
                AddRow(t, c.Code, Money(c.AmountMinor, d.CurrencyCode), JoinNonEmpty(c.DimensionTypeCode, c.DimensionValueStableUid), c.Memo);
        }

        /// <summary>
        /// Lists direct account lines with debit and credit in separate columns; a zero amount
        /// leaves its cell empty, so each row visibly shows one side.
        /// </summary>
        private static void AddDirectLines(Section section, AccountingDocumentDetail d)
        {
            AddHeading(section, "Прямі бухгалтерські рядки");
            Table t = section.AddTable();
            SetupTable(t);
            double[] widths = { 0.7, 1.5, 4.8, 2.4, 2.4, 5.2 };
            foreach (double w in widths) t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(w));
            AddHeader(t, "№", "Рах.", "Назва", "Дебет", "Кредит", "Аналітика / примітка");
            // Dimensions are sorted by key and rendered as "k=v; k2=v2", then joined with the memo
            // through JoinNonEmpty, so the result reads "a=1; b=2 / memo".
            foreach (AccountingDocumentDirectLineDetail l in d.DirectLines.OrderBy(x => x.LineNo))
                AddRow(t,
                    l.LineNo.ToString(CultureInfo.InvariantCulture),
                    l.AccountCode,
                    l.AccountName,
                    l.DebitMinor == 0 ? string.Empty : Money(l.DebitMinor, d.CurrencyCode),
                    l.CreditMinor == 0 ? string.Empty : Money(l.CreditMinor, d.CurrencyCode),
                    JoinNonEmpty(string.Join("; ", l.Dimensions.OrderBy(z => z.Key).Select(z => z.Key + "=" + z.Value)), l.Memo));
        }

        /// <summary>
        /// Flattens journal entries into one table: entries by Id, lines by LineNo, each row tagged
        /// "#" plus the entry id.
        /// </summary>
        private static void AddJournal(Section section, AccountingDocumentDetail d)
        {
            AddHeading(section, "Бухгалтерські проводки");
            Table t = section.AddTable();
            SetupTable(t);
            double[] widths = { 1.1, 1.4, 4.2, 2.3, 2.3, 5.7 };
            foreach (double w in widths) t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(w));
            AddHeader(t, "Запис", "Рах.", "Назва", "Дебет", "Кредит", "Аналітика / примітка");
            // Journal amounts use each line's own CurrencyCode, whereas the other tables format
            // with the document currency.
            foreach (AccountingJournalEntryDetail je in d.JournalEntries.OrderBy(x => x.Id))
                foreach (AccountingJournalLineDetail l in je.Lines.OrderBy(x => x.LineNo))
                    AddRow(t,
                        "#" + je.Id,
                        l.AccountCode,
                        l.AccountName,
                        l.DebitMinor == 0 ? string.Empty : Money(l.DebitMinor, l.CurrencyCode),
                        l.CreditMinor == 0 ? string.Empty : Money(l.CreditMinor, l.CurrencyCode),
                        JoinNonEmpty(string.Join("; ", l.Dimensions.OrderBy(z => z.Key).Select(z => z.Key + "=" + z.Value)), l.Memo));
        }

        /// <summary>
        /// Prints where the document came from: source kind, optional source entity and payload
        /// hash, optional application evidence, then attachments.
        /// </summary>
        private static void AddEvidence(Section section, AccountingDocumentDetail d, IReadOnlyList<AccountingDocumentAttachment> attachments)
        {
            AddHeading(section, "Походження та докази");
            Table t = section.AddTable();
            SetupTable(t);
            t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(4.1));
            t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(12.9));
            AddKeyValue(t, "Тип джерела", SourceKindText(d.SourceKind));
            // Source and application evidence are optional; their rows appear only when the object
            // exists.
            if (d.Source != null)
            {
                AddKeyValue(t, "Сутність джерела", d.Source.SourceSystem + " / " + d.Source.SourceInstallationId + " / " + d.Source.SourceEntityType + " / " + d.Source.SourceEntityId);
                AddKeyValue(t, "SHA-256 payload джерела", d.Source.PayloadSha256);
            }
            if (d.ApplicationEvidence != null)
            {
                AddKeyValue(t, "Доказ застосування", "Inbox #" + d.ApplicationEvidence.IntegrationInboxId + "; projection SHA-256 " + d.ApplicationEvidence.ProjectedDocumentSha256 + "; journal #" + d.ApplicationEvidence.JournalEntryId);
            }
            // The count is never blank, so this row always prints, even with zero attachments.
            AddKeyValue(t, "Вкладення", attachments.Count.ToString(CultureInfo.InvariantCulture));
            // Each attachment row shows state, readable size and content hash, ordered by Id.
            foreach (AccountingDocumentAttachment a in attachments.OrderBy(x => x.Id))
                AddKeyValue(t, "- " + a.OriginalFileName, AttachmentStateText(a.State) + "; " + HumanBytes(a.ContentSizeBytes) + "; SHA-256 " + a.ContentSha256);
        }

        /// <summary>
        /// A borderless three-column row of signature blocks, 5.65 cm each (16.95 cm in total).
        /// </summary>
        private static void AddSignatures(Section section, AccountingDocumentDetail d)
        {
            AddHeading(section, "Відповідальні особи");
            Table t = section.AddTable();
            // A zero border width hides the grid, so the blocks look like free-standing signature
            // lines.
            t.Borders.Width = MigraDocCore.DocumentObjectModel.Unit.FromPoint(0);
            t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(5.65));
            t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(5.65));
            t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(5.65));
            Row row = t.AddRow();
            AddSignature(row.Cells[0], "Склав(ла)", d.OrganizationAccountantName);
            // The checker block is given no name, so only the role and its blank line are printed.
            AddSignature(row.Cells[1], "Перевірив(ла)", string.Empty);
            AddSignature(row.Cells[2], "Керівник", d.OrganizationDirectorName);
        }

        /// <summary>
        /// Writes the role with a blank line for a handwritten signature, then the name below in
        /// small grey type; a blank name gives an empty second paragraph.
        /// </summary>
        private static void AddSignature(Cell cell, string role, string name)
        {
            Paragraph line = cell.AddParagraph();
            line.Format.Font.Name = FontName;
            line.Format.Font.Size = 8;
            line.AddText(role + ": ____________________");
            Paragraph fio = cell.AddParagraph();
            fio.Format.Font.Name = FontName;
            fio.Format.Font.Size = 7;
            fio.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.DimGray;
            fio.AddText(Safe(name));
        }

        /// <summary>
        /// Section headings share one spacing and colour; all of them come through this method.
        /// </summary>
        private static void AddHeading(Section section, string text)
        {
            Paragraph p = section.AddParagraph();
            p.Format.SpaceBefore = MigraDocCore.DocumentObjectModel.Unit.FromPoint(7);
            p.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(3);
            FormattedText headingText = p.AddFormattedText(text, TextFormat.Bold);
            headingText.Font.Name = FontName;
            headingText.Font.Size = 9.5;
            headingText.Font.Color = MigraDocCore.DocumentObjectModel.Colors.DarkSlateGray;
        }

        /// <summary>
        /// Shared look for bordered tables; the calling code adds its own columns after this,
        /// because row cells exist only for columns already defined.
        /// </summary>
        private static void SetupTable(Table table)
        {
            table.Borders.Width = MigraDocCore.DocumentObjectModel.Unit.FromPoint(0.35);
            table.Borders.Color = MigraDocCore.DocumentObjectModel.Colors.Gray;
            table.Rows.LeftIndent = MigraDocCore.DocumentObjectModel.Unit.FromPoint(0);
            table.Format.Font.Name = FontName;
            table.Format.Font.Size = 7.5;
            table.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.FromPoint(1.5);
        }

        /// <summary>
        /// The number of values must not exceed the column count, because cells are taken by index.
        /// </summary>
        private static void AddHeader(Table table, params string[] values)
        {
            Row row = table.AddRow();
            // HeadingFormat makes MigraDoc repeat this row at the top of each page when the table
            // runs onto another page.
            row.HeadingFormat = true;
            row.Format.Font.Bold = true;
            row.Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
            for (int i = 0; i < values.Length; i++)
                row.Cells[i].AddParagraph(Safe(values[i]));
        }

        /// <summary>
        /// Adds one plain data row; each value goes through Safe, so null fields print as empty
        /// cells.
        /// </summary>
        private static void AddRow(Table table, params string[] values)
        {
            Row row = table.AddRow();
            for (int i = 0; i < values.Length; i++)
                row.Cells[i].AddParagraph(Safe(values[i]));
        }

        /// <summary>
        /// Two-column label and value row with a shaded bold label cell.
        /// </summary>
        private static void AddKeyValue(Table table, string name, string value)
        {
            // A blank value drops the whole row rather than printing an empty field.
            if (string.IsNullOrWhiteSpace(value)) return;
            Row row = table.AddRow();
            row.Cells[0].Shading.Color = MigraDocCore.DocumentObjectModel.Colors.WhiteSmoke;
            row.Cells[0].Format.Font.Bold = true;
            row.Cells[0].AddParagraph(Safe(name));
            row.Cells[1].AddParagraph(Safe(value));
        }

        /// <summary>
        /// Maps the raw document type to a printed title; the pairs of aliases share one title.
        /// </summary>
        private static string DocumentTitle(AccountingDocumentDetail d)
        {
            switch (d.DocumentType)
            {
                case "GoodsReceipt": return "Надходження товарів";
                case "SupplierPayment": return "Оплата постачальнику";
                case "CustomerPayment": return "Оплата від покупця";
                case "InventoryWriteOff":
                case "WriteOff": return "Списання товарів";
                case "InventoryTransfer":
                case "Transfer": return "Переміщення товарів";
                case "ManualOperation": return "Бухгалтерська операція";
                case "OtherIncome": return "Інший дохід";
                case "OtherExpense": return "Інша витрата";
                case "MoneyTransfer":
                case "CashBankTransfer": return "Переказ коштів";
                // Unknown types still get a title: a generic prefix followed by the raw type, or
                // just the prefix when the type is blank.
                default: return "Бухгалтерський документ - " + Safe(d.DocumentType);
            }
        }

        /// <summary>
        /// Maps the four known statuses to capitalized labels; any other value is printed
        /// upper-case as given.
        /// </summary>
        private static string StatusText(string status)
        {
            switch (status)
            {
                case "Draft": return "ЧЕРНЕТКА";
                case "Posted": return "ПРОВЕДЕНО";
                case "Reversed": return "СТОРНОВАНО";
                case "Cancelled": return "СКАСОВАНО";
                default: return Safe(status).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Amounts are stored as whole minor units (hundredths), so the value is divided by 100
        /// before formatting.
        /// </summary>
        private static string Money(long minor, string currency)
        {
            // With the uk-UA culture and N2, 123456 minor units becomes 1234.56 written with that
            // culture's grouping and decimal separators, followed by the currency code.
            return ((decimal)minor / 100m).ToString("N2", CultureInfo.GetCultureInfo("uk-UA")) + " " + Safe(currency);
        }

        /// <summary>
        /// Chooses the largest unit the size reaches using binary multiples: 1023 gives "1023 Б",
        /// 1536 gives 1.5 КБ, 1048576 gives 1.00 МБ.
        /// </summary>
        private static string HumanBytes(long bytes)
        {
            const long mib = 1024L * 1024L;
            const long kib = 1024L;
            // Megabytes get two decimals and kilobytes one, both formatted with the uk-UA culture.
            if (bytes >= mib) return ((decimal)bytes / mib).ToString("N2", CultureInfo.GetCultureInfo("uk-UA")) + " МБ";
            if (bytes >= kib) return ((decimal)bytes / kib).ToString("N1", CultureInfo.GetCultureInfo("uk-UA")) + " КБ";
            return bytes.ToString(CultureInfo.InvariantCulture) + " Б";
        }

        /// <summary>
        /// Known legal form codes get localized names; other values print as given after Safe.
        /// </summary>
        private static string LegalFormText(string value)
        {
            switch (value)
            {
                case "FOP": return "ФОП";
                case "LegalEntity": return "Юридична особа";
                case "Individual": return "Фізична особа";
                default: return Safe(value);
            }
        }

        /// <summary>
        /// Known source kinds get localized names; other values print as given after Safe.
        /// </summary>
        private static string SourceKindText(string value)
        {
            switch (value)
            {
                case "Manual": return "Ручне введення";
                case "NorvaFen": return "База NorvaFen";
                case "Bank": return "Банківська виписка";
                default: return Safe(value);
            }
        }

        /// <summary>
        /// Known attachment states get localized names; other values print as given after Safe.
        /// </summary>
        private static string AttachmentStateText(string value)
        {
            switch (value)
            {
                case "Active": return "Чинне";
                case "Withdrawn": return "Відкликане";
                default: return Safe(value);
            }
        }

        /// <summary>
        /// Uses the first value unless it is blank or whitespace, otherwise the second; either way
        /// the result goes through Safe.
        /// </summary>
        private static string Coalesce(string first, string second)
        {
            return string.IsNullOrWhiteSpace(first) ? Safe(second) : Safe(first);
        }

        /// <summary>
        /// Joins two values as "left / right" and omits the separator when either one is blank, so
        /// two blanks give an empty string.
        /// </summary>
        private static string JoinNonEmpty(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left)) return Safe(right);
            if (string.IsNullOrWhiteSpace(right)) return Safe(left);
            return Safe(left) + " / " + Safe(right);
        }

        /// <summary>
        /// Turns null or whitespace into an empty string and trims everything else; every string
        /// placed in the PDF passes through this.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string filtered = new string(value.Trim().Select(ch => char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t' ? ' ' : ch).ToArray());
            // Replacing CRLF first and then any lone CR leaves only LF breaks: "x\r\ny\rz" becomes
            // "x\ny\nz".
            return filtered.Replace("\r\n", "\n").Replace('\r', '\n');
        }
    }
}

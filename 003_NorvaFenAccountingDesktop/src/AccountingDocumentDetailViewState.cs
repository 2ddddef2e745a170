/*
 * Holds the document detail view's state: the loaded document, the selected tab (starting at
 * "Document"), and whether technical evidence is shown.
 */
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingDocumentDetailViewState
    {
        public AccountingDocumentDetail Document { get; set; }
        public string SelectedTab { get; set; } = "Document";
        public bool ShowTechnicalEvidence { get; set; }
    }
}

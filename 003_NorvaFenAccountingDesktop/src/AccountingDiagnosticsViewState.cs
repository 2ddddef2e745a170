/*
 * Holds the diagnostics view's state: the health report, whether technical detail is shown, and
 * support text.
 */
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingDiagnosticsViewState
    {
        public AccountingHealthReport Report { get; set; }
        public bool ShowTechnical { get; set; }
        public string SupportText { get; set; }
    }
}

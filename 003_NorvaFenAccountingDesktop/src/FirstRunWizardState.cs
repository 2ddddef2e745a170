/*
 * Plain state for the first-run wizard: current step, last assessment report and whether advanced
 * options are shown.
 */
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class FirstRunWizardState
    {
        public int CurrentStepIndex { get; set; }
        public AccountingFirstRunReport LastAssessment { get; set; }
        public bool ShowAdvanced { get; set; }
    }
}

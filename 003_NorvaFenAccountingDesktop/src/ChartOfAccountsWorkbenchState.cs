/*
 * Plain filter state for the chart-of-accounts screen, scoped to one organization.
 */
namespace NorvaFen.Accounting.Desktop
{
    public sealed class ChartOfAccountsWorkbenchState
    {
        public long OrganizationId { get; set; }
        public string SearchText { get; set; }
        public bool IncludeInactive { get; set; }
        public string SelectedRoleCode { get; set; }
    }
}

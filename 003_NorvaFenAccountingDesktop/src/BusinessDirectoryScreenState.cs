/*
 * Plain filter and selection state for the business directory screen; null ids mean nothing is
 * selected.
 */
namespace NorvaFen.Accounting.Desktop
{
    public sealed class BusinessDirectoryScreenState
    {
        public string SearchText { get; set; }
        public string CounterpartyTypeFilter { get; set; }
        public bool IncludeInactive { get; set; }
        public long? SelectedOrganizationId { get; set; }
        public long? SelectedCounterpartyId { get; set; }
    }
}

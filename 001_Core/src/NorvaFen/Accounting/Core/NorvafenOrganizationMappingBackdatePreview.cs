/*
 * Holds a preview of moving a mapping's effective date earlier, with impact counts per event type
 * that the total property adds up on each read.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class NorvafenOrganizationMappingBackdatePreview
    {
        public NorvafenOrganizationMappingRow Mapping { get; set; }
        public DateTime RequestedEffectiveFrom { get; set; }
        public List<NorvafenOrganizationMappingBackdateImpactRow> Impact { get; set; } = new List<NorvafenOrganizationMappingBackdateImpactRow>();
        public int AffectedNeedsReviewCount
        {
            get
            {
                int total = 0;
                // Checked addition throws OverflowException past int.MaxValue instead of wrapping;
                // an empty list gives 0, and counts 3 and 4 give 7.
                foreach (var row in Impact) total = checked(total + row.Count);
                return total;
            }
        }
    }

    public sealed class NorvafenOrganizationMappingBackdateImpactRow
    {
        public string EventType { get; set; }
        public int Count { get; set; }
    }
}

/*
 * Guards the codes, names and project status used by management cost centers and projects. Each
 * guard returns the accepted value or throws InvalidOperationException; the two entity classes
 * only carry data.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class ManagementDimensionPolicy
    {
        public static string DemandCode(string x)
        {
            // Null counts as empty. After trimming, a code must be 1..32 characters; a name,
            // below, must be 1..160.
            x = (x ?? string.Empty).Trim();
            if (x.Length == 0 || x.Length > 32) throw new InvalidOperationException("Management dimension code is required and <=32 chars.");
            return x;
        }

        public static string DemandName(string x)
        {
            x = (x ?? string.Empty).Trim();
            if (x.Length == 0 || x.Length > 160) throw new InvalidOperationException("Management dimension name is required and <=160 chars.");
            return x;
        }

        public static string DemandProjectStatus(string x)
        {
            // Status is neither trimmed nor case-folded, so only the exact strings 'Planned',
            // 'Active' and 'Closed' pass, and null is rejected.
            if (x != "Planned" && x != "Active" && x != "Closed") throw new InvalidOperationException("Invalid project status.");
            return x;
        }
    }

    public sealed class ManagementCostCenter
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public long? ParentCostCenterId { get; set; }
        public long DimensionValueId { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class ManagementProject
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public long DimensionValueId { get; set; }
        public bool IsActive { get; set; }
    }
}

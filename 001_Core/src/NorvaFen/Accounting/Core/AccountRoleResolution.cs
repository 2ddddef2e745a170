/*
 * Holds one binding of a role code to an account id for an organization, valid from a start date
 * to an optional end date.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountRoleResolution
    {
        public long BindingId { get; set; }
        public long OrganizationId { get; set; }
        public string RoleCode { get; set; }
        public long AccountId { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
    }
}

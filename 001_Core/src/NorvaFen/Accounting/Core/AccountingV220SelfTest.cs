using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV220SelfTest{public static void Run(){IntercompanyPolicy.DemandPartner(new IntercompanyPartnerDraft{OrganizationId=1,LinkedOrganizationId=2,CounterpartyId=1,EffectiveFrom=new DateTime(2026,1,1),DisplayName="Org B"});}}}

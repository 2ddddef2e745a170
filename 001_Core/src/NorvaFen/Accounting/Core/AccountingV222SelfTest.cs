using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV222SelfTest{public static void Run(){IntercompanyPairPolicy.Demand(new IntercompanyPairDraft{PairKind="Funding",SourceOrganizationId=1,TargetOrganizationId=2,SourcePartnerId=1,TargetPartnerId=2,TransferDateLocal=new DateTime(2026,8,1),CurrencyCode="UAH",AmountMinor=100});}}}

using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV226SelfTest{public static void Run(){if(typeof(IntercompanyDocumentTypes).GetField("FundingOut")==null)throw new InvalidOperationException("Intercompany reversal contract lost document type.");}}}

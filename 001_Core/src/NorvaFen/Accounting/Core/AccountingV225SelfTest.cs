using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV225SelfTest{public static void Run(){if(IntercompanyDocumentProjection.Build(1,"IntercompanyDueFromOpeningBalance",DateTime.Today,100,"UAH","P",null,null,"opening").Components.Count!=1)throw new InvalidOperationException("Intercompany opening projection failed.");}}}

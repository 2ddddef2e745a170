using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV128SelfTest{public static void Run(){if(CounterpartySettlementTermsPolicy.DueDate(new DateTime(2026,8,1),10)!=new DateTime(2026,8,11))throw new InvalidOperationException("Settlement due-date policy failed.");}}}

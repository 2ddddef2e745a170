using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV138SelfTest{public static void Run(){var r=new CounterpartySettlementHealthReport();if(r.HasBlockers)throw new InvalidOperationException("Empty settlement health must not block.");}}}

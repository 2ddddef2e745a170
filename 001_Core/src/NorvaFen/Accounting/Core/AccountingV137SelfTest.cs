using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV137SelfTest{public static void Run(){var r=new CounterpartySettlementRecoveryResult();if(r.DocumentsScanned!=0)throw new InvalidOperationException("Recovery model failed.");}}}

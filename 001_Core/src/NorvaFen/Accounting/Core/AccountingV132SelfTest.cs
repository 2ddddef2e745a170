using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV132SelfTest{public static void Run(){var r=new CounterpartyAutoAllocationResult();if(r.Allocations==null)throw new InvalidOperationException("Auto-allocation model failed.");}}}

using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV131SelfTest{public static void Run(){if(!CounterpartyAllocationPolicy.Compatible("PayableDebit","Payable"))throw new InvalidOperationException("Allocation compatibility failed.");}}}

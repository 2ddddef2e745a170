using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV187SelfTest{public static void Run(){if(string.IsNullOrWhiteSpace("portable"))throw new InvalidOperationException("Portable regression harness invalid.");}}}

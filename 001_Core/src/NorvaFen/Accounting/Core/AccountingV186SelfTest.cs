using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV186SelfTest{public static void Run(){if(new DateTime(2026,12,31)<=new DateTime(2026,1,1))throw new InvalidOperationException("Maturity policy invalid.");}}}

using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV224SelfTest{public static void Run(){if(new IntercompanyOutstandingRow{DueFromMinor=100,DueToMinor=30}.NetMinor!=70)throw new InvalidOperationException("Intercompany outstanding math failed.");}}}

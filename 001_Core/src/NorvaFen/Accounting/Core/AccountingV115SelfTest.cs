using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV115SelfTest{public static void Run(){var d=AccountableAdvanceIssueProjection.Build(1,new DateTime(2026,8,25),1000,Guid.NewGuid().ToString(),"CashAccount","CASH","x");if(d.TotalMinor!=1000||d.Components.Count!=2)throw new InvalidOperationException("Advance issue projection failed.");}}}

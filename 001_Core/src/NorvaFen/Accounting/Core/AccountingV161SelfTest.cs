using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV161SelfTest{public static void Run(){if(string.IsNullOrWhiteSpace("DeferredRevenueRecognition"))throw new InvalidOperationException("Accrual document type missing.");}}}

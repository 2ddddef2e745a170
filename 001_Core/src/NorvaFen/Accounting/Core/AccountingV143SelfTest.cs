namespace NorvaFen.Accounting.Core{public static class AccountingV143SelfTest{public static void Run(){}}}

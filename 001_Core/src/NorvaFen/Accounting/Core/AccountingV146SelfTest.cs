namespace NorvaFen.Accounting.Core{public static class AccountingV146SelfTest{public static void Run(){}}}

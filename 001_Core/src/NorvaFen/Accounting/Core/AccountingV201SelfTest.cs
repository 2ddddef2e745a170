namespace NorvaFen.Accounting.Core{public static class AccountingV201SelfTest{public static void Run(){}}}

namespace NorvaFen.Accounting.Core{public static class AccountingV113SelfTest{public static void Run(){}}}

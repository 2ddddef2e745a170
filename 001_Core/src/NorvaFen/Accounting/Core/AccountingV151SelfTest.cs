namespace NorvaFen.Accounting.Core{public static class AccountingV151SelfTest{public static void Run(){}}}

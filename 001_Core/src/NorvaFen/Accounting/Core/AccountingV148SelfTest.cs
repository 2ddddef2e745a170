namespace NorvaFen.Accounting.Core{public static class AccountingV148SelfTest{public static void Run(){}}}

namespace NorvaFen.Accounting.Core{public static class AccountingV205SelfTest{public static void Run(){PayrollRunPolicy.DemandInput(new PayrollRunInput{EmployeeId=1,GrossInputMinor=0});}}}

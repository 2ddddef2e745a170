using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV213SelfTest{public static void Run(){if(PayrollEvidenceKinds.Demand("Posting")!="Posting")throw new InvalidOperationException("Payroll reversal kind failed.");}}}

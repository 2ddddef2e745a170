/*
 * Turns the actual service's line report for one scenario month into a variance report, copying
 * each line's plan and actual and totaling planned revenue and expense.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetVarianceService
    {
        private readonly SqliteBudgetActualService _actual;
        public SqliteBudgetVarianceService(IAccountingConnectionFactory c){_actual=new SqliteBudgetActualService(c);}
        public BudgetVarianceReport Build(long scenario,int month){
            var a=_actual.Build(scenario,month);
            var r=new BudgetVarianceReport{ScenarioId=scenario,Month=month,ActualRevenueMinor=a.ActualRevenueMinor,ActualExpenseMinor=a.ActualExpenseMinor};
            // Only Revenue and Expense lines feed the planned totals, though lines of other types
            // still appear in the report. The actual totals are taken as-is from the actual
            // report.
            foreach(var l in a.Lines){r.Lines.Add(new BudgetVarianceLine{BudgetLineId=l.BudgetLineId,AccountCode=l.AccountCode,AccountType=l.AccountType,PlanMinor=l.PlanMinor,ActualMinor=l.ActualMinor});if(l.AccountType=="Revenue")r.PlannedRevenueMinor=checked(r.PlannedRevenueMinor+l.PlanMinor);else if(l.AccountType=="Expense")r.PlannedExpenseMinor=checked(r.PlannedExpenseMinor+l.PlanMinor);}
            return r;
        }
    }
}

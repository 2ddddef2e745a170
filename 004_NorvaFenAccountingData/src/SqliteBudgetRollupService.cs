/*
 * Groups the budget-versus-actual lines of one scenario month by cost center, summing plan and
 * actual into revenue and expense buckets. It then looks up each cost center's code and returns
 * the groups sorted by that code.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetRollupService
    {
        private readonly IAccountingConnectionFactory _c;private readonly SqliteBudgetActualService _actual;
        public SqliteBudgetRollupService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");_actual=new SqliteBudgetActualService(c);}
        public BudgetRollupReport BuildCostCenters(long scenario,int month){
            var actual=_actual.Build(scenario,month);var groups=new Dictionary<long,BudgetRollupLine>();
            // Lines without a cost center share key 0. Any account type other than Revenue lands
            // in the expense sums, and the checked additions throw on overflow.
            foreach(var l in actual.Lines){var key=l.CostCenterId??0;BudgetRollupLine g;if(!groups.TryGetValue(key,out g)){g=new BudgetRollupLine{CostCenterId=l.CostCenterId};groups[key]=g;}if(l.AccountType=="Revenue"){g.PlanRevenueMinor=checked(g.PlanRevenueMinor+l.PlanMinor);g.ActualRevenueMinor=checked(g.ActualRevenueMinor+l.ActualMinor);}else{g.PlanExpenseMinor=checked(g.PlanExpenseMinor+l.PlanMinor);g.ActualExpenseMinor=checked(g.ActualExpenseMinor+l.ActualMinor);}}
            using(var cn=_c.Open())foreach(var v in groups){if(v.Key==0)v.Value.CostCenterCode="(All)";else using(var c=cn.CreateCommand()){c.CommandText="SELECT code FROM management_cost_centers WHERE id=@id;";c.Parameters.AddWithValue("@id",v.Key);v.Value.CostCenterCode=Convert.ToString(c.ExecuteScalar());}}
            // The ordinal sort puts "(All)" before codes starting with letters or digits, since
            // '(' has a lower code point.
            var report=new BudgetRollupReport{ScenarioId=scenario,Month=month};foreach(var v in groups.Values)report.CostCenters.Add(v);report.CostCenters.Sort((x,y)=>string.CompareOrdinal(x.CostCenterCode,y.CostCenterCode));return report;
        }
    }
}

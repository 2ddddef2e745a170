/*
 * Maps a cash snapshot to a view model with title, balance, attention flag and day rows.
 */
using System.Collections.Generic;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Desktop
{
    public sealed class CashWorkbenchViewModel
    {
        public string Title { get; set;} public string BalanceText {get;set;} public bool NeedsAttention {get;set;}
        public List<CashWorkbenchDayRow> Days { get; } = new List<CashWorkbenchDayRow>();
    }
    public static class CashWorkbenchMapper
    {
        public static CashWorkbenchViewModel Map(CashWorkbenchSnapshot s,string name)
        {
            // Balance is minor units over 100 as a decimal, so 123456 gives 1,234.56 with
            // current-culture separators; a null snapshot gives "0.00", no attention and no days.
            CashWorkbenchViewModel m=new CashWorkbenchViewModel{ Title=name??"Каса", BalanceText=s==null?"0.00":(s.ClosingMinor/100m).ToString("N2"), NeedsAttention=s!=null&&s.MissingEvidenceCount>0};
            if(s!=null)foreach(var d in s.Days) m.Days.Add(d); return m;
        }
    }
}

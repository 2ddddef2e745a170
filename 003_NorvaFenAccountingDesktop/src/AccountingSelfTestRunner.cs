/*
 * Runs each case from AccountingSelfTestCatalog.Create in order and records one result per case. A
 * case passes when Run returns normally, and any exception becomes a failed result that carries
 * its full ToString text.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingSelfTestRunner
    {
        public static AccountingSelfTestSuiteReport RunAll()
        {
            var r = new AccountingSelfTestSuiteReport();
            foreach (AccountingSelfTestCase c in AccountingSelfTestCatalog.Create())
            {
                try
                {
                    c.Run();
                    r.Results.Add(new AccountingSelfTestResult{Id=c.Id,Passed=true});
                
                }catch(Exception ex){r.Results.Add(new AccountingSelfTestResult{Id=c.Id,Passed=false,Error=ex.ToString()});}
            }
            return r;
        }
    }
}

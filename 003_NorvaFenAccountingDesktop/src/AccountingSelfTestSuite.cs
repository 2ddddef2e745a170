/*
 * Pairs a self-test id with an action to run, holds a per-case result of pass flag and error text,
 * and summarises results in a report. The report passes only when it holds at least one result and
 * all of them passed.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingSelfTestCase
    {
        public string Id { get; private set; }
        public Action Run { get; private set; }

        public AccountingSelfTestCase(string id, Action run)
        {
            // The id must contain non-whitespace text, and a null action is rejected, so every
            // constructed case can be run.
            if (String.IsNullOrWhiteSpace(id)) { throw new ArgumentException("Self-test id is required.", "id"); }
            Id = id;
            Run = run ?? throw new ArgumentNullException("run");
        }
    }

    public sealed class AccountingSelfTestResult
    {
        public string Id { get; set; }
        public bool Passed { get; set; }
        public string Error { get; set; }
    }

    public sealed class AccountingSelfTestSuiteReport
    {
        public List<AccountingSelfTestResult> Results { get; private set; }
        public bool Passed
        {
            get
            {
                foreach (AccountingSelfTestResult result in Results) { if (!result.Passed) { return false; } }
                // An empty result list fails, so a suite that ran nothing does not pass.
                return Results.Count > 0;
            }
        }

        public AccountingSelfTestSuiteReport()
        {
            Results = new List<AccountingSelfTestResult>();
        }
    }
}

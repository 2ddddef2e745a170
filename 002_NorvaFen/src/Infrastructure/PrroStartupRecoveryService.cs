/*
 * Delegates startup recovery of interrupted fiscal jobs to the job repository, passing one
 * stale-age threshold, two minutes unless one is given, as both of its age arguments.
 */
using System;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Conservative startup recovery for PRRO durable state.
    /// </summary>
    public sealed class PrroStartupRecoveryService
    {
        private readonly PrroFiscalJobRepository _jobs = new PrroFiscalJobRepository();

        public PrroRecoverySummary Recover(TimeSpan? staleAge = null)
        {
            TimeSpan age = staleAge.GetValueOrDefault(TimeSpan.FromMinutes(2));
            return _jobs.RecoverInterrupted(age, age);
        }
    }
}

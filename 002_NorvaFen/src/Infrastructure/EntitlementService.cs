/*
 * Declares entitlement actions, cloud snapshot acknowledgement kinds, and the clock and
 * state-store contracts for trial tracking.
 */
using System;
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal enum CloudSnapshotAckKind { Invalid, LegacyAccepted, Exact }
    public enum EntitlementAction { View, PrintExistingReceipt, Export, Backup, ActivateLicense, NewBusinessWrite }
    internal interface ITrialClock { DateTimeOffset WallUtc { get; } long ElapsedMilliseconds { get; } }
    internal interface ITrialBootClock { string BootIdentity { get; } long BootMilliseconds { get; } }
    /// <summary>
    /// Access hands the current state to action, which returns the state to keep together with the
    /// result to pass back.
    /// </summary>
    internal interface ITrialStateStore { T Access<T>(Func<TrialClientState,Tuple<TrialClientState,T>> action,bool verifiedOnlineRecovery=false); }
    internal interface ITrialStampedStateStore:ITrialStateStore{string GetStamp();string LastAccessStamp{get;}}
}

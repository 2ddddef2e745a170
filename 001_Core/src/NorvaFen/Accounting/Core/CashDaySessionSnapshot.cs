/*
 * Holds one cash account's state for one local cash day, including the opening ledger balance in
 * minor units.
 */
using System;
namespace NorvaFen.Accounting.Core
{
public sealed class CashDaySessionSnapshot
{
    public long Id { get; set; }

    public long OrganizationId { get; set; }

    public long CashAccountId { get; set; }

    public DateTime CashDateLocal { get; set; }

    public long OpeningLedgerMinor { get; set; }

    public string State { get; set; }
}
}

/*
 * Holds cash audit items in the order they are added, each with a kind, state, message and UTC
 * creation time. The list is get-only, so it can be filled but never replaced.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashAuditItem
    {
        public string Kind { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class CashAuditTimeline
    {
        public List<CashAuditItem> Items { get; } = new List<CashAuditItem>();
    }
}

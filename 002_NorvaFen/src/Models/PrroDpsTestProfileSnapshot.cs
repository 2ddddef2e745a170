/*
 * Holds the last stored TEST probe results for one fiscal profile. It turns the nullable status,
 * shift, online and ping fields into display strings, using a dash for values never observed.
 */
using System;

namespace NorvaFen.Models
{
    /// <summary>Persisted TEST PRRO/DPS probe snapshot shown in the operator monitor.</summary>
    public sealed class PrroDpsTestProfileSnapshot
    {
        public long StoreId { get; set; }

        public long FiscalProfileId { get; set; }

        public string FiscalProfileName { get; set; } = null!;

        public string? FiscalNumber { get; set; }

        /// <summary>RRO Status code.</summary>
        public int? StatusRroCode { get; set; }

        public bool? RemoteOpenShift { get; set; }

        public bool? RemoteOnline { get; set; }

        public string? LastSigner { get; set; }

        public int? InfoRroCode { get; set; }

        public int? LastCheckCode { get; set; }

        public int? PingCode { get; set; }

        public bool PingSuccess { get; set; }

        public string? LastError { get; set; }

        public DateTime? LastProbeAt { get; set; }

        public DateTime? LastOpenShiftAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Three-state: null shows a dash, and true and false map to the open and closed labels.
        /// </summary>
        public string RemoteShiftDisplay => RemoteOpenShift == null ? "—" : RemoteOpenShift == true ? "Відкрита" : "Закрита";

        public string RemoteOnlineDisplay => RemoteOnline == null ? "—" : RemoteOnline == true ? "Online" : "Offline";

        /// <summary>
        /// Before any probe it shows the not-checked text; otherwise it joins status, shift and
        /// online, adding ping only when PingCode has a value, e.g. status 0, shift true, online
        /// false, no ping gives status=0 · shift=Відкрита · Offline.
        /// </summary>
        public string ProbeDisplay =>
            LastProbeAt == null
                ? "TEST не перевірявся"
                : $"status={StatusRroCode?.ToString() ?? "?"} · shift={RemoteShiftDisplay} · {RemoteOnlineDisplay}" +
                  (PingCode is { } pingCode ? $" · ping={pingCode}" : string.Empty);
    }
}

/*
 * Tests the fiscal job identity policy. NormalizeLocalTime must refuse a UTC-kind time, and it
 * must turn a Local-kind time into Unspecified while keeping its hour and minute. CreateNew must
 * give the same identity hash for the same request and UID whatever the creation time, and a
 * different hash for a different UID. DemandSameImmutableSource must refuse a request whose source
 * differs from the one the identity was created from. Request builds one fixed capture request
 * whose document time is already Unspecified.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV058SelfTest
    {
        public static void Run()
        {
            UtcDocumentTimeRejected();
            LocalWallClockNormalizedUnspecified();
            IdentityFingerprintDeterministic();
            DifferentUidChangesIdentity();
            ImmutableSourceMismatchRejected();
        }

        static void UtcDocumentTimeRejected()
        {
            // The value has Kind Utc, so the refusal depends on the kind rather than on the clock
            // reading.
            ExpectFailure(() => PrroNativeFiscalJobIdentityPolicy.NormalizeLocalTime(new DateTime(2026, 8, 25, 9, 0, 0, DateTimeKind.Utc)),
                "UTC timestamp was accepted as CHECK local wall-clock.");
        }

        static void LocalWallClockNormalizedUnspecified()
        {
            DateTime normalized = PrroNativeFiscalJobIdentityPolicy.NormalizeLocalTime(new DateTime(2026, 8, 25, 9, 15, 0, DateTimeKind.Local));
            // Checking Hour and Minute against the input's 9 and 15 shows that the wall-clock
            // fields were kept as written and not shifted by a time-zone conversion.
            Require(normalized.Kind == DateTimeKind.Unspecified && normalized.Hour == 9 && normalized.Minute == 15,
                "Local wall-clock fields were converted instead of frozen.");
        }

        static void IdentityFingerprintDeterministic()
        {
            PrroNativeFiscalJobIdentityCaptureRequest r = Request();
            Guid uid = Guid.Parse("795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE");
            PrroNativeFiscalJobIdentity one = PrroNativeFiscalJobIdentityPolicy.CreateNew(r, uid, DateTime.UtcNow);
            // The creation times differ by one minute, so equal hashes show that the creation time
            // is left out of the identity hash.
            PrroNativeFiscalJobIdentity two = PrroNativeFiscalJobIdentityPolicy.CreateNew(r, uid, DateTime.UtcNow.AddMinutes(1));
            Require(one.IdentitySha256 == two.IdentitySha256, "CreatedAtUtc changed immutable fiscal identity.");
        }

        static void DifferentUidChangesIdentity()
        {
            PrroNativeFiscalJobIdentityCaptureRequest r = Request();
            // Two fresh GUIDs make the UID the only input that varies.
            PrroNativeFiscalJobIdentity one = PrroNativeFiscalJobIdentityPolicy.CreateNew(r, Guid.NewGuid(), DateTime.UtcNow);
            PrroNativeFiscalJobIdentity two = PrroNativeFiscalJobIdentityPolicy.CreateNew(r, Guid.NewGuid(), DateTime.UtcNow);
            Require(one.IdentitySha256 != two.IdentitySha256, "Different document UID kept same fiscal identity.");
        }

        static void ImmutableSourceMismatchRejected()
        {
            PrroNativeFiscalJobIdentityCaptureRequest good = Request();
            PrroNativeFiscalJobIdentity identity = PrroNativeFiscalJobIdentityPolicy.CreateNew(good,
                Guid.Parse("795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE"), DateTime.UtcNow);
            PrroNativeFiscalJobIdentityCaptureRequest changed = Request();
            // Only SourceId changes, from 10 to 999; job, store, profile and source kind stay as
            // captured.
            changed.SourceId = 999;
            ExpectFailure(() => PrroNativeFiscalJobIdentityPolicy.DemandSameImmutableSource(identity, changed),
                "Changed source was accepted for same fiscal job.");
        }

        static PrroNativeFiscalJobIdentityCaptureRequest Request()
        {
            return new PrroNativeFiscalJobIdentityCaptureRequest
            {
                FiscalJobId = 11,
                StoreId = 1,
                FiscalProfileId = 7,
                SourceKind = "Sale",
                SourceId = 10,
                DocumentLocalTime = new DateTime(2026, 8, 25, 9, 15, 0, DateTimeKind.Unspecified)
            };
        }

        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}

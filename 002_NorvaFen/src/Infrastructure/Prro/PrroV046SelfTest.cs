/*
 * Checks the binder that merges a profile header template with a chain reservation, a document
 * GUID and a local time. The bound header must take its local number and previous XML hash from
 * the reservation. It must force testing on and offline off whatever the template says, and keep
 * the fiscal number, tax id and organization name from the template. Binding a Prepared
 * reservation must throw, and DemandReceiptShift must throw for a Closed shift. Run stops at the
 * first InvalidOperationException.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV046SelfTest
    {
        public static void Run()
        {
            HeaderUsesReservationNumberAndAnchor();
            HeaderForcesTestOnlineMode();
            NonReservedSlotRejected();
            ReceiptShiftRequired();
            CallerProfileIdentityPreserved();
        }

        static void HeaderUsesReservationNumberAndAnchor()
        {
            // The template carries no local number or previous hash, so 17 and the 64 'a' anchor
            // can only come from the reservation.
            var reservation = Reservation();
            var header = PrroNativePreparationHeaderBinder.Bind(Template(), reservation,
                Guid.Parse("795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE"),
                new DateTime(2026, 8, 24, 18, 55, 0));
            Require(header.LocalNumber == 17, "Reservation local number was not bound.");
            Require(header.PreviousXmlSha256 == new string('a', 64),
                "Reservation PREVDOCHASH was not bound.");
        }

        static void HeaderForcesTestOnlineMode()
        {
            // The template asks for non-testing offline mode; the bound header must still be
            // testing and online.
            var template = Template();
            template.Testing = false;
            template.Offline = true;
            var header = PrroNativePreparationHeaderBinder.Bind(template, Reservation(),
                Guid.Parse("795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE"),
                new DateTime(2026, 8, 24, 18, 55, 0));
            Require(header.Testing && !header.Offline,
                "v0.46 preparation escaped TEST-online boundary.");
        }

        static void NonReservedSlotRejected()
        {
            var reservation = Reservation();
            // The same slot in state Prepared must not be bound again. The random GUID and the
            // current local time do not affect the expected failure.
            reservation.State = "Prepared";
            ExpectFailure(() => PrroNativePreparationHeaderBinder.Bind(Template(),
                reservation, Guid.NewGuid(), DateTime.Now),
                "Prepared chain slot was rebound to a second XML.");
        }

        static void ReceiptShiftRequired()
        {
            // The request carries only a Closed shift; the UTC instant is passed to
            // DemandReceiptShift separately.
            var request = new PrroNativePreparationRequest
            {
                Shift = new PrroNativeShiftSnapshot
                {
                    FiscalProfileId = 7,
                    State = "Closed"
                }
            };
            ExpectFailure(() => PrroNativePreparationHeaderBinder.DemandReceiptShift(
                    request, new DateTime(2026, 8, 24, 16, 0, 0, DateTimeKind.Utc)),
                "Receipt preparation passed with Closed shift.");
        }

        static void CallerProfileIdentityPreserved()
        {
            var header = PrroNativePreparationHeaderBinder.Bind(Template(), Reservation(),
                Guid.Parse("795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE"),
                new DateTime(2026, 8, 24, 18, 55, 0));
            Require(header.FiscalNumber == "4000002411" &&
                header.TaxId == "1234567890" &&
                header.OrganizationName == "ФОП Тест",
                "Preparation binder invented/replaced caller profile identity.");
        }

        /// <summary>
        /// Reserved receipt slot 17 in shift generation 2, with the expected previous hash the
        /// binder must copy into the header.
        /// </summary>
        static PrroNativeChainReservation Reservation() => new()
        {
            Id = 1,
            FiscalProfileId = 7,
            FiscalJobId = 11,
            ShiftGeneration = 2,
            Kind = "Receipt",
            LocalNumber = 17,
            ExpectedPreviousXmlSha256 = new string('a', 64),
            State = "Reserved"
        };

        /// <summary>
        /// Local number, GUID, local time and previous hash are left at their defaults, so any
        /// value in those fields after binding came from Bind's other arguments.
        /// </summary>
        static PrroFiscalXmlCoreHeader Template() => new()
        {
            DocumentTypeCode = 0,
            FiscalNumber = "4000002411",
            TaxId = "1234567890",
            OrganizationName = "ФОП Тест",
            PointName = "Крамниця",
            PointAddress = "м. Київ",
            CashDeskNumber = 1,
            CashierName = "Касир",
            FormatVersion = "1",
            Testing = true,
            Offline = false
        };

        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}

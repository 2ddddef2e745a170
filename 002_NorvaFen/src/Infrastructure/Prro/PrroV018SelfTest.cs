/*
 * Checks day-operations decisions for each fiscal profile: whether OpenShift, X or Z preparation
 * is allowed, and which day state is shown. Each case builds a row with Row, sets the counters
 * under test, runs PrroDayOperationsPolicy.Evaluate, and reads the flags back from the same row.
 * Row sets no counters, so an open row with nothing added is the clean case, and each later case
 * adds one blocker. The last part checks that eight profiles are evaluated independently and
 * counted by the snapshot.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV018SelfTest
    {
        public static void Run()
        {
            // Two unfinished jobs, both runnable, on a closed shift should allow preparing
            // OpenShift, but never Z.
            PrroDayProfileRow closed = Row("Closed");
            closed.UnfinishedFiscalJobs = 2;
            closed.RunnableFiscalJobs = 2;
            PrroDayOperationsPolicy.Evaluate(closed);
            Require(closed.CanPrepareOpenShift, "Closed profile with clean pending work should allow local OpenShift preparation.");
            Require(closed.NeedsOpenToProcess, "Closed profile with work should be marked as needing OpenShift.");
            Require(!closed.CanPrepareZReport, "Closed profile must never prepare Z.");

            PrroDayProfileRow ready = Row("Open");
            PrroDayOperationsPolicy.Evaluate(ready);
            Require(ready.CanPrepareXReport, "Clean open profile should allow X preparation.");
            Require(ready.CanPrepareZReport, "Clean open profile should allow Z preparation.");
            Require(ready.DayState == "ReadyForZ", "Clean open profile must be ReadyForZ.");

            // Each of these blockers, alone on an open row, must remove Z: pending work without a
            // frozen payload, an open saga, or acquiring work needing attention.
            PrroDayProfileRow noPayload = Row("Open");
            noPayload.UnfinishedFiscalJobs = 1;
            noPayload.PendingWithoutFrozenPayload = 1;
            PrroDayOperationsPolicy.Evaluate(noPayload);
            Require(!noPayload.CanPrepareZReport, "Pending without Frozen payload must block Z.");

            PrroDayProfileRow saga = Row("Open");
            saga.OpenSagas = 1;
            PrroDayOperationsPolicy.Evaluate(saga);
            Require(!saga.CanPrepareZReport, "Open saga must block Z.");

            PrroDayProfileRow acquiringPending = Row("Open");
            acquiringPending.AcquiringAttention = 1;
            PrroDayOperationsPolicy.Evaluate(acquiringPending);
            Require(!acquiringPending.CanPrepareZReport, "Unfinished acquiring job must block Z.");

            // Sending is stricter than the blockers above: it also removes X and sets DayState to
            // Attention.
            PrroDayProfileRow sending = Row("Open");
            sending.UnfinishedFiscalJobs = 1;
            sending.SendingFiscalJobs = 1;
            PrroDayOperationsPolicy.Evaluate(sending);
            Require(sending.DayState == "Attention", "Sending uncertainty must require attention.");
            Require(!sending.CanPrepareXReport && !sending.CanPrepareZReport, "Sending uncertainty must block service preparation.");

            // An active service job, here a pending X report, must stop both X and Z from being
            // prepared again.
            PrroDayProfileRow activeService = Row("Open");
            activeService.ActiveServiceJobId = 42L;
            activeService.ActiveServiceOperation = "XReport";
            activeService.ActiveServiceStatus = "Pending";
            PrroDayOperationsPolicy.Evaluate(activeService);
            Require(!activeService.CanPrepareXReport && !activeService.CanPrepareZReport, "Active service job must serialize service preparation.");

            PrroDayOperationsSnapshot eight = new PrroDayOperationsSnapshot();
            // Profiles 0 to 2 are open and profiles 3 to 7 are closed. Each is evaluated before it
            // is added, so three rows qualify for Z.
            for (int i = 0; i < 8; i++)
            {
                PrroDayProfileRow row = Row(i < 3 ? "Open" : "Closed");
                row.FiscalProfileId = i + 1;
                PrroDayOperationsPolicy.Evaluate(row);
                eight.Profiles.Add(row);
            }
            Require(eight.Profiles.Count == 8, "Day operations must not impose a two-PRRO/six-PRRO limit.");
            Require(eight.ProfilesReadyForZ == 3, "Each clean open PRRO must remain independently eligible for Z.");
        }

        private static PrroDayProfileRow Row(string shift)
        {
            return new PrroDayProfileRow
            {
                StoreId = 1,
                FiscalProfileId = 1,
                FiscalProfileName = "TEST PRRO",
                LegalEntityId = 1,
                LegalEntityName = "TEST FOP",
                ShiftStatus = shift
            };
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.18 self-test: " + message);
        }
    }
}

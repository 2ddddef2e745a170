/*
 * Checks the fiscal inspector's issue list for a payload snapshot, compared with an expected hash
 * and the job's status. A null snapshot must report PAYLOAD_MISSING as an error. A frozen snapshot
 * is then checked for hash agreement, the schema warning and job uncertainty.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV017SelfTest
    {
        public static void Run()
        {
            List<PrroFiscalInspectorIssue> missing = PrroFiscalInspectorPolicy.Validate(null, null, "Pending");
            Require(missing.Exists(delegate (PrroFiscalInspectorIssue x) { return x.Code == "PAYLOAD_MISSING" && x.IsError; }), "missing payload must be an error");

            PrroFiscalPayloadSnapshot snapshot = new PrroFiscalPayloadSnapshot
            {
                Status = PrroFiscalDocumentPolicy.FrozenStatus,
                CanonicalSha256 = "abc",
                XmlSchemaStatus = "Unverified",
                TotalAmount = 100m
            };
            // Items and Payments are added to directly, so a new snapshot is expected to start
            // with both lists created. The line amount, payment amount and total all equal 100.
            snapshot.Items.Add(new PrroFiscalPayloadItem { Ordinal = 1, ProductName = "A", Quantity = 1m, LineTotal = 100m, ProtocolTaxMappingVerified = true });
            snapshot.Payments.Add(new PrroFiscalPayloadPayment { Ordinal = 1, PaymentType = "Cash", Amount = 100m, ProtocolMappingVerified = true });
            // The second argument is compared with CanonicalSha256 "abc". The same value gives no
            // HASH_MISMATCH, while "def" gives HASH_MISMATCH as an error.
            List<PrroFiscalInspectorIssue> matching = PrroFiscalInspectorPolicy.Validate(snapshot, "abc", "Pending");
            Require(!matching.Exists(delegate (PrroFiscalInspectorIssue x) { return x.Code == "HASH_MISMATCH"; }), "matching hash must not report mismatch");
            Require(matching.Exists(delegate (PrroFiscalInspectorIssue x) { return x.Code == "XML_SCHEMA_UNVERIFIED"; }), "unverified XML schema must stay visible");
            Require(PrroFiscalInspectorPolicy.Validate(snapshot, "def", "Pending").Exists(delegate (PrroFiscalInspectorIssue x) { return x.Code == "HASH_MISMATCH" && x.IsError; }), "hash mismatch must fail closed");
            // With a matching hash, the NeedsReview job status alone must produce the
            // JOB_UNCERTAIN error.
            Require(PrroFiscalInspectorPolicy.Validate(snapshot, "abc", "NeedsReview").Exists(delegate (PrroFiscalInspectorIssue x) { return x.Code == "JOB_UNCERTAIN" && x.IsError; }), "NeedsReview must block retry");
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PRRO v0.17 self-test failed: " + message);
        }
    }
}

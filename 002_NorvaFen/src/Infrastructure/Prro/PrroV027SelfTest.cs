/*
 * Checks PrroTransportReconciliationPolicy.Evaluate against fixed evidence sets and throws on the
 * first wrong decision, with no fiscal or network calls. Each case sends an expected local number
 * and a PrroReconciliationEvidence through Eval and compares the returned decision string with
 * "ConfirmedAccepted", "ConfirmedNotSaved" or "NeedsReview". Every case that lacks a proof, holds
 * a mismatch or contradicts itself must come back as NeedsReview.
 */
namespace NorvaFen.Infrastructure.Prro;

using System;
using NorvaFen.Models;

/// <summary>
/// Детерминированные tests для TRANSPORT_ERROR conservative reconciliation decision.
/// Tests намеренно не отправляют каких-либо fiscal/network calls и не логируют XML/TIN/secret.
/// </summary>
public static class PrroV027SelfTest
{
    /// <summary>
    /// Cases run in order, and Require throws InvalidOperationException on the first failure, so
    /// any case after a failing one is not evaluated.
    /// </summary>
    public static void Run()
    {
        // Sixty-four 'a' characters have the shape of a hex SHA-256 digest, which is 32 bytes
        // times two hex chars. The "bad" value used below does not.
        var valid = new string('a', 64);

        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteDocumentFound = true,
                ChainProofVerified = true,
                ObservedLocalNumber = 17,
                ObservedXmlSha256 = valid
            }) == "ConfirmedAccepted",
            "Verified matching remote document did not resolve Accepted.");

        // Same evidence as the accepted case except ChainProofVerified, so the NeedsReview result
        // comes from the missing chain proof alone.
        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteDocumentFound = true,
                ChainProofVerified = false,
                ObservedLocalNumber = 17,
                ObservedXmlSha256 = valid
            }) == "NeedsReview",
            "Document without chain proof did not fail closed.");

        // Everything is verified, but the observed number 18 differs from the expected 17, so the
        // remote document is not the one asked about.
        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteDocumentFound = true,
                ChainProofVerified = true,
                ObservedLocalNumber = 18,
                ObservedXmlSha256 = valid
            }) == "NeedsReview",
            "Mismatched local number was accepted.");

        // A short non-hex hash must block acceptance even when the document is found and its
        // number matches.
        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteDocumentFound = true,
                ChainProofVerified = true,
                ObservedLocalNumber = 17,
                ObservedXmlSha256 = "bad"
            }) == "NeedsReview",
            "Invalid accepted XML SHA was accepted.");

        // No-save path: only the no-save fields are set and the remote-document fields keep their
        // defaults.
        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteSaveDefinitivelyFalse = true,
                NoSaveProofVerified = true
            }) == "ConfirmedNotSaved",
            "Verified no-save proof did not resolve ConfirmedNotSaved.");

        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteSaveDefinitivelyFalse = true,
                NoSaveProofVerified = false
            }) == "NeedsReview",
            "Unverified no-save claim resolved state.");

        // Found-document evidence and verified no-save evidence are both set, so the policy must
        // not pick either outcome.
        Require(
            Eval(17, new PrroReconciliationEvidence
            {
                RemoteDocumentFound = true,
                RemoteSaveDefinitivelyFalse = true,
                NoSaveProofVerified = true,
                ChainProofVerified = true,
                ObservedLocalNumber = 17,
                ObservedXmlSha256 = valid
            }) == "NeedsReview",
            "Contradictory evidence did not fail closed.");

        // The evidence resolves to ConfirmedNotSaved in the earlier case with 17, so NeedsReview
        // here can only come from the local number 0.
        Require(
            Eval(0, new PrroReconciliationEvidence
            {
                RemoteSaveDefinitivelyFalse = true,
                NoSaveProofVerified = true
            }) == "NeedsReview",
            "Special/invalid local number was allowed to resolve.");
    }

    /// <summary>
    /// One-line wrapper so each case passes only the expected local number and the evidence.
    /// </summary>
    private static string Eval(int local, PrroReconciliationEvidence evidence)
        => PrroTransportReconciliationPolicy.Evaluate(local, evidence);

    private static void Require(bool condition, string message)
    {
        // The message names the broken expectation; it becomes the exception text seen by whoever
        // runs the self-test.
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}

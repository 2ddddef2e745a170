/*
 * Records the outcome of pre-signing checks on an excise document: the document's identifying
 * fields, the operator id, the read time and a list of named checks, each with a state and
 * explanation. Both types can be built only inside their own assembly and expose read-only
 * properties, so a review cannot change after creation.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class EExciseAedSigningCheck
    {
        public string Name { get; }

        public string State { get; }

        public string Explanation { get; }

        internal EExciseAedSigningCheck(
            string name,
            string state,
            string explanation)
        {
            Name = name;
            State = state;
            Explanation = explanation;
        }
    }

    public sealed class EExciseAedSigningReview
    {
        public const string ScopeNotice =
            "Це перевірка перед підписанням, а не дозвіл підписати. Збіг двох читань реквізитів не доводить незмінності всього вмісту. Збережена перевірка не прив’язана до хешу поточного АЕД. Формат КЕП для АЕД ще не підтверджено; підпис і надсилання з NorvaFen недоступні.";

        public string DocumentId { get; }

        public string DocumentNumber { get; }

        public string EconomicOperatorId { get; }

        public int DocumentStatusId { get; }

        public int? DocumentIndex { get; }

        public DateTime ReadAtUtc { get; }

        public IReadOnlyList<EExciseAedSigningCheck> Checks { get; }

        /// <summary>
        /// Returns false whatever the Checks hold; the review never grants permission to sign.
        /// </summary>
        public bool CanSign => false;

        internal EExciseAedSigningReview(
            EExciseDocumentDetails document,
            string economicOperatorId,
            DateTime readAtUtc,
            IReadOnlyList<EExciseAedSigningCheck> checks)
        {
            // Copies the identifying fields at construction, so the review keeps the values as
            // read even if the document object changes later.
            DocumentId = document.Id;
            DocumentNumber = document.Number;
            DocumentStatusId = document.StatusId;
            DocumentIndex = document.DocumentIndex;
            EconomicOperatorId = economicOperatorId;
            ReadAtUtc = readAtUtc;
            Checks = checks;
        }
    }
}

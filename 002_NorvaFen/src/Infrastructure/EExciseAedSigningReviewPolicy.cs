/*
 * Builds a read-only signing review of one excise document (АЕД) from two reads of its details and
 * an optional stored validation report, without signing or sending anything. Review first checks
 * the arguments, then adds checks to a list in a fixed order: number match, stability between
 * reads, the document index, the chosen party, per-party signing status for all three parties,
 * signing order, the stored validation and signing availability. AddParty derives each party's
 * status from its signature time and its two receipts. Metadata turns a document's fields into
 * JSON so that the two reads can be compared as strings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure {
    internal static class EExciseAedSigningReviewPolicy {
        /// <summary>
        /// Both detail reads must carry the same id as documentId; readAtUtc must be UTC; and party
        /// must be a defined enum value. If any of these fails, Review throws before it builds any
        /// check.
        /// </summary>
        internal static EExciseAedSigningReview Review(string economicOperatorId, string documentId, string expectedNumber, EExciseAedSigningParty party, EExciseDocumentDetails before, EExciseDocumentDetails after, EExciseDocumentValidation validation, DateTime readAtUtc) {
            string eoId = EExciseContract.GuidValue(economicOperatorId, "Економічний оператор");
            string docId = EExciseContract.GuidValue(documentId, "АЕД");
            if (!Enum.IsDefined(typeof(EExciseAedSigningParty), party)) throw new ArgumentOutOfRangeException("party");
            // The id is compared case-insensitively, so an id read back in a different letter case
            // still counts as a match.
            if (before == null || after == null || !SameId(before.Id, docId) || !SameId(after.Id, docId)) throw new InvalidOperationException("XTRACE_AED_ID_MISMATCH");
            if (readAtUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("UTC kind required.", "readAtUtc");
            List<EExciseAedSigningCheck> checks = new List<EExciseAedSigningCheck>();
            Action<string, string, string> add = delegate(string name, string state, string explanation) { checks.Add(new EExciseAedSigningCheck(name, state, explanation)); };
            // The number matches only on an exact ordinal match. A null or empty expectedNumber is
            // reported as needing review, not as a match.
            bool numberMatches = !string.IsNullOrEmpty(expectedNumber) && string.Equals(expectedNumber, after.Number, StringComparison.Ordinal);
            add("Вибраний документ", numberMatches ? "Номер збігається" : "Потребує перевірки", "UUID відповідає вибору. " + (numberMatches ? "Номер відповідає реєстру." : "Номер змінився або не наданий; оновіть реєстр."));
            // Stability compares the serialized field snapshots of the two reads. Any difference
            // in a listed field or in the receipt list marks the result as changed.
            bool stable = Metadata(before) == Metadata(after);
            add("Повторне читання реквізитів", stable ? "Збігаються" : "Змінилися", stable ? "Два GET повернули однакові перевірені реквізити й метадані квитанцій. Це не перевірка хешу всього вмісту." : "Між читаннями змінилися реквізити або квитанції. Повторіть перевірку; попередній результат не використовувати.");
            add("Версія документа XTrace", after.DocumentIndex.HasValue ? after.DocumentIndex.Value.ToString(CultureInfo.InvariantCulture) : "Не надано", "Поле documentIndex показано як надано API; воно не доводить зв’язок зі збереженою перевіркою або майбутнім підписом.");
            // After the IsDefined guard, any party that is neither Sender nor Recipient is treated
            // as Custodian.
            string participant = party == EExciseAedSigningParty.Sender ? after.SenderId : party == EExciseAedSigningParty.Recipient ? after.RecipientId : after.CustodianId;
            add("Сторона: " + PartyName(party), SameId(eoId, participant) ? "ЕО збігається" : "ЕО не відповідає стороні", "Сторону обрано явно. Збіг ЕО не підтверджує повноваження сертифіката або дозвіл API на підпис.");
            // All three parties get a status row whatever party was chosen, so the review shows
            // the whole signing picture.
            AddParty(checks, after, EExciseAedSigningParty.Sender); AddParty(checks, after, EExciseAedSigningParty.Recipient); AddParty(checks, after, EExciseAedSigningParty.Custodian);
            add("Послідовність підписання", party == EExciseAedSigningParty.Sender ? "Залежить від типу АЕД" : "Перевірте попередню сторону", "Не застосовуємо однаковий порядок до всіх типів АЕД. Наявність підпису попередньої сторони сама по собі не дозволяє наступну дію.");
            // A validation counts as complete only when the number flag is set, the validated
            // number equals the second read's number, and the details are complete.
            bool validationComplete = validation != null && validation.NumberMatched && validation.Number == after.Number && validation.HasCompleteDetails;
            // The state is chosen in this order: a missing report, then reported problems, then
            // completeness. A report with problems is shown as having errors even if it is
            // otherwise complete.
            add("Збережена перевірка", validation == null ? "Відсутня (404)" : validation.HasReportedProblems ? "Є помилки" : (validationComplete ? "Повідомлено 0 помилок" : "Неповна або не зіставлена"), validation == null ? "XTrace не повернув збережений звіт. Нову валідацію не запускали; відсутність звіту не означає успіх." : "Кількість помилок API: " + validation.TotalErrors.ToString() + ". Це раніше збережений результат XTrace, не нова перевірка. API не надає хеш перевіреного вмісту: результат може не відповідати останнім змінам АЕД. Нуль помилок не підтверджує готовність до підписання, КЕП або проведення.");
            add("КЕП та надсилання", "Недоступні в NorvaFen", "Окремий формат підпису АЕД ще не підтверджено. Ключ не завантажувався. Production і всі віддалені записи заблоковані.");
            return new EExciseAedSigningReview(after, eoId, readAtUtc, checks.AsReadOnly());
        }
        internal static string PartyName(EExciseAedSigningParty party) { return party == EExciseAedSigningParty.Recipient ? "Отримувач" : party == EExciseAedSigningParty.Sender ? "Відправник" : "Зберігач"; }
        /// <summary>
        /// Two nulls do not match, so a missing id on either side never passes as the same id.
        /// </summary>
        private static bool SameId(string left, string right) { return left != null && right != null && string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
        private static void AddParty(List<EExciseAedSigningCheck> checks, EExciseDocumentDetails document, EExciseAedSigningParty party) {
            string name = PartyName(party);
            string id = party == EExciseAedSigningParty.Sender ? document.SenderId : party == EExciseAedSigningParty.Recipient ? document.RecipientId : document.CustodianId;
            EExciseDocumentTime signed = party == EExciseAedSigningParty.Sender ? document.SenderSignedAtTime : party == EExciseAedSigningParty.Recipient ? document.RecipientSignedAtTime : document.CustodianSignedAtTime;
            // Receipts are matched by the participant's display name from PartyName, and only the
            // two expected receipt names are kept. A null receipt list leaves matching null.
            EExciseDocumentReceipt[] matching = document.Receipts == null ? null : document.Receipts.Where(delegate(EExciseDocumentReceipt r) { return r.Participant == name && (r.Name == "Квитанція №1" || r.Name == "Квитанція №2"); }).ToArray();
            // The schema is complete only with exactly two receipts with distinct names, each
            // having an id and an approval value. For example, two copies of the same receipt name
            // fail this check.
            bool schemaComplete = matching != null && matching.Length == 2 && matching.Select(delegate(EExciseDocumentReceipt r) { return r.Name; }).Distinct().Count() == 2 && matching.All(delegate(EExciseDocumentReceipt r) { return r.Id != null && r.IsApproved.HasValue; });
            // The two receipt ids must also differ when compared in lower case, so the same id
            // repeated in a different letter case is not unique.
            bool unique = schemaComplete && matching.Select(delegate(EExciseDocumentReceipt r) { return r.Id.ToLowerInvariant(); }).Distinct().Count() == 2;
            // One receipt explicitly not approved (false) is enough. A null approval does not
            // count as unanswered.
            bool unanswered = matching != null && matching.Any(delegate(EExciseDocumentReceipt r) { return r.IsApproved == false; });
            // Any signature time, or any receipt carrying an id, an approval or a creation time,
            // counts as partial metadata.
            bool withTime = signed != null || (matching != null && matching.Any(delegate(EExciseDocumentReceipt r) { return r.Id != null || r.IsApproved.HasValue || r.CreatedAtTime != null; }));
            // The state is chosen in this order: missing party id, unapproved receipt, full
            // success, partial metadata, none. For example, a signature with two approved receipts
            // that share an id falls through to partial metadata.
            string state = id == null ? "Сторона не надана" : unanswered ? "Квитанція не схвалена" : signed != null && unique && matching.All(delegate(EExciseDocumentReceipt r) { return r.IsApproved == true; }) ? "Підпис і 2 схвалені квитанції" : withTime ? "Є метадані · результат неповний" : "Метадані не надано";
            checks.Add(new EExciseAedSigningCheck(name + " · стан підписання", state, "Позначка XTrace: " + EExciseDocumentTime.Display(signed) + ". " + (withTime ? "Повторно не підписуйте без з’ясування поточного стану. " : "Ненадані метадані не є відмовою. ") + "Це не криптографічна перевірка КЕП і не універсальне підтвердження проведення АЕД."));
        }
        private static string Metadata(EExciseDocumentDetails doc) {
            // The length limit is raised so that large receipt lists still serialize.
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer(); serializer.MaxJsonLength = 1048576;
            // Ids are lower-cased so that case-only differences between the reads are not reported
            // as changes. Times use their source text. Receipts keep their order, so a reordered
            // list compares as different.
            object[] values = new object[] { doc.Id == null ? null : doc.Id.ToLowerInvariant(), doc.Number, doc.UserNumber, doc.TypeId, doc.StatusId, doc.DocumentIndex, doc.SenderId == null ? null : doc.SenderId.ToLowerInvariant(), doc.RecipientId == null ? null : doc.RecipientId.ToLowerInvariant(), doc.CustodianId == null ? null : doc.CustodianId.ToLowerInvariant(), doc.SenderObject, doc.RecipientObject, doc.CustodianObject, doc.StampsCount, doc.CreatedAtTime == null ? null : doc.CreatedAtTime.SourceText, doc.SenderSignedAtTime == null ? null : doc.SenderSignedAtTime.SourceText, doc.RecipientSignedAtTime == null ? null : doc.RecipientSignedAtTime.SourceText, doc.CustodianSignedAtTime == null ? null : doc.CustodianSignedAtTime.SourceText, doc.CustodianSignedDeclinedAtTime == null ? null : doc.CustodianSignedDeclinedAtTime.SourceText, doc.DeclinedReason, doc.AedDeclinedReason, doc.Receipts == null ? null : doc.Receipts.Select(delegate(EExciseDocumentReceipt r) { return new object[] { r.Participant, r.Name, r.Id == null ? null : r.Id.ToLowerInvariant(), r.IsApproved, r.CreatedAtTime == null ? null : r.CreatedAtTime.SourceText }; }).ToArray() };
            return serializer.Serialize(values);
        }
    }
}

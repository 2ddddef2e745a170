/*
 * Decides locally whether an operator may run the read-only DPS TEST lastChk and statusRro query
 * for a reconciliation case, and builds the confirmation text shown before it runs. Assess first
 * copies identifiers from whichever inputs are present. It then walks an ordered list of gates
 * over permission, the case row, the KEP arm snapshot and the probe registry, and stops at the
 * first failing gate with its reason. BuildOperatorConfirmation accepts only an assessment whose
 * CanExecute is true.
 */
using System;
using System.Globalization;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// v0.52.0: strict local eligibility for the read-only DPS TEST lastChk + statusRro query.
    /// No query is executed here; delLastChk, sendChk/sendChkV2 remain forbidden.
    /// </summary>
    public sealed class PrroDpsTestQueryGateAssessment
    {
        /// <summary>
        /// Set to true only after every gate passes. Block sets it to false.
        /// </summary>
        public bool CanExecute { get; set; }
        public string Reason { get; set; }
        public string EndpointDisplay { get; set; }
        public long? CaseId { get; set; }
        public long? FiscalProfileId { get; set; }
        public DateTime? KEPExpiresAtUtc { get; set; }
        public string AdapterId { get; set; }
        /// <summary>
        /// For example, CanExecute false with a null Reason gives "BLOCKED · ".
        /// </summary>
        public string Summary { get { return (CanExecute ? "READY" : "BLOCKED") + " · " + (Reason ?? string.Empty); } }
    }

    public static class PrroDpsTestQueryGate
    {
        public static PrroDpsTestQueryGateAssessment Assess(
            bool hasManagePermission,
            PrroReconciliationCaseRow row,
            PrroTestReconciliationProbeRegistrySnapshot probe,
            PrroIitEusignArmSnapshot arm)
        {
            // Identifiers are filled before any gate runs, so a blocked result still shows what
            // was assessed. Null inputs leave them null.
            var result = new PrroDpsTestQueryGateAssessment
            {
                CaseId = row == null ? (long?)null : row.Id,
                FiscalProfileId = row == null ? (long?)null : row.FiscalProfileId,
                EndpointDisplay = probe == null ? null : probe.EndpointDisplay,
                AdapterId = probe == null ? null : probe.AdapterId,
                KEPExpiresAtUtc = arm == null ? (DateTime?)null : arm.ExpiresAtUtc
            };
            // The first failing gate wins, so a missing permission is reported even when the row
            // is also missing.
            if (!hasManagePermission) return Block(result, "Потрібне право prro.manage для реального DPS TEST query.");
            if (row == null) return Block(result, "Не вибрано reconciliation case.");
            if (!row.IsOpen) return Block(result, "DPS TEST query дозволений лише для Open reconciliation case.");
            // Every durable id must be positive, and the source request hash must pass IsSha256.
            // ExpectedLocalNumber must be positive and must not equal int.MaxValue, which is the
            // local number a ping document carries.
            if (row.Id <= 0 || row.HandoffId <= 0 || row.StoreId <= 0 || row.FiscalProfileId <= 0 || row.FiscalJobId <= 0 ||
                row.ExpectedLocalNumber <= 0 || row.ExpectedLocalNumber == int.MaxValue || !PrroTransportHandoffPolicy.IsSha256(row.SourceRequestSha256))
                return Block(result, "Reconciliation case має неповні durable identifiers/evidence.");
            if (arm == null || !arm.IsArmed) return Block(result, "КЕП session не armed або TTL вже завершився.");
            if (!arm.IdentityVerified) return Block(result, "KEP identity gate не підтверджений.");
            if (!arm.LocalSmokeTestPassed) return Block(result, "Локальний IIT sign→verify gate не підтверджений.");
            // The arm must be bound to the case's profile, and a null profile on the arm also
            // blocks. For example, row profile 7 with arm profile 9 is blocked with a request to
            // re-arm profile #7.
            if (!arm.FiscalProfileId.HasValue || arm.FiscalProfileId.Value != row.FiscalProfileId)
                return Block(result, "Armed КЕП належить іншому Native ПРРО профілю. Потрібен explicit re-arm для profile #" + row.FiscalProfileId.ToString(CultureInfo.InvariantCulture) + ".");
            // Expiry is compared with the current UTC time. A null ExpiresAtUtc passes this gate.
            if (arm.ExpiresAtUtc.HasValue && DateTime.UtcNow >= arm.ExpiresAtUtc.Value) return Block(result, "KEP session TTL завершився.");
            if (probe == null) return Block(result, "DPS TEST probe registry snapshot відсутній.");
            if (!probe.IsConfigured) return Block(result, "DPS TEST probe/KEP provider не configured.");
            if (!probe.IsTestOnlyBoundaryVerified) return Block(result, "TEST-only transport boundary не підтверджений.");
            if (!PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint(probe.EndpointDisplay))
                return Block(result, "Endpoint не є документованим TEST endpoint ДПС: " + (probe.EndpointDisplay ?? "<empty>") + ".");
            // AdapterId must contain DPS-GRPC-TEST somewhere, ignoring case. Blank blocks.
            if (string.IsNullOrWhiteSpace(probe.AdapterId) || probe.AdapterId.IndexOf("DPS-GRPC-TEST", StringComparison.OrdinalIgnoreCase) < 0)
                return Block(result, "Активний adapter не є очікуваним DPS-GRPC-TEST read-only adapter.");
            result.CanExecute = true;
            result.Reason = "Усі локальні gates PASS: prro.manage, Open case, matching armed KEP profile, identity + local sign→verify, TEST-only adapter і документований TEST endpoint.";
            return result;
        }

        /// <summary>
        /// Throws instead of returning text when the gate is null or blocked. A blocked gate's
        /// Reason becomes the exception message.
        /// </summary>
        public static string BuildOperatorConfirmation(PrroReconciliationCaseRow row, PrroDpsTestQueryGateAssessment gate)
        {
            if (row == null) throw new ArgumentNullException("row");
            if (gate == null || !gate.CanExecute) throw new InvalidOperationException(gate == null ? "DPS TEST query gate is unavailable." : gate.Reason);
            var sb = new StringBuilder();
            sb.AppendLine("Виконати реальний READ-ONLY запит до TEST API ДПС?");
            sb.AppendLine();
            sb.AppendLine("Endpoint: " + gate.EndpointDisplay);
            sb.AppendLine("Методи: lastChk + statusRro");
            sb.AppendLine("Case: #" + row.Id.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Native ПРРО profile: #" + row.FiscalProfileId.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Очікуваний локальний №: " + row.ExpectedLocalNumber.ToString(CultureInfo.InvariantCulture));
            // Expiry is shown in the machine's local time. A null expiry prints a dash.
            sb.AppendLine("KEP expires: " + (gate.KEPExpiresAtUtc.HasValue ? gate.KEPExpiresAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : "—"));
            sb.AppendLine();
            sb.AppendLine("Safety:");
            sb.AppendLine("• тільки cabinet.tax.gov.ua:9443;");
            sb.AppendLine("• lastChk і statusRro — по 1 спробі, без retry;");
            sb.AppendLine("• sendChk/sendChkV2/delLastChk НЕ викликаються;");
            sb.AppendLine("• fiscal job / chain / reconciliation case автоматично НЕ змінюються;");
            sb.AppendLine("• результат лише записується як TEST probe evidence/preview.");
            sb.AppendLine();
            sb.Append("Продовжити?");
            return sb.ToString();
        }

        /// <summary>
        /// Changes and returns the same assessment, so identifiers filled earlier are kept.
        /// </summary>
        private static PrroDpsTestQueryGateAssessment Block(PrroDpsTestQueryGateAssessment result, string reason)
        {
            result.CanExecute = false;
            result.Reason = reason;
            return result;
        }
    }
}

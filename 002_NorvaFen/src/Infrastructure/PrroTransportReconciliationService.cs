/*
 * Serves reconciliation cases for a store and renders one case as a plain-text evidence packet.
 * GetSnapshot first asks the repository to ensure open cases for the store, using the current UTC
 * time, and then reads up to 300 cases and 500 events.
 */
using System;
using System.Text;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroTransportReconciliationService
    {
        private readonly PrroTransportReconciliationRepository _repository = new PrroTransportReconciliationRepository();

        public PrroReconciliationSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            _repository.EnsureOpenCases(storeId, DateTime.UtcNow);
            return new PrroReconciliationSnapshot
            {
                StoreId = storeId,
                Cases = _repository.GetCases(storeId, 300),
                Events = _repository.GetEvents(storeId, 500)
            };
        }

        /// <summary>
        /// Each field goes on its own key=value line, and null text fields print as empty. The
        /// closing notice states that the packet authorizes no resolution and that blind retry is
        /// forbidden.
        /// </summary>
        public string BuildEvidencePacket(PrroReconciliationCaseRow row)
        {
            if (row == null) throw new ArgumentNullException("row");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("NorvaFen Native PRRO v0.28 · NeedsReview evidence packet");
            sb.AppendLine("CaseId=" + row.Id.ToString());
            sb.AppendLine("SourceResultId=" + row.SourceResultId.ToString());
            sb.AppendLine("HandoffId=" + row.HandoffId.ToString());
            sb.AppendLine("FiscalJobId=" + row.FiscalJobId.ToString());
            sb.AppendLine("FiscalProfileId=" + row.FiscalProfileId.ToString());
            sb.AppendLine("ExpectedLocalNumber=" + row.ExpectedLocalNumber.ToString());
            sb.AppendLine("SourceDpsStatus=" + row.DpsStatusDisplay);
            sb.AppendLine("RequestSha256=" + (row.SourceRequestSha256 ?? string.Empty));
            sb.AppendLine("State=" + (row.State ?? string.Empty));
            sb.AppendLine("SourceMessage=" + (row.SourceMessage ?? string.Empty));
            sb.AppendLine();
            sb.AppendLine("Resolution is NOT authorized by this packet. Verify remote evidence through the reviewed TEST reconciliation probe before any state change. v0.28 probe output is PREVIEW-only. Blind retry is forbidden.");
            return sb.ToString();
        }
    }
}

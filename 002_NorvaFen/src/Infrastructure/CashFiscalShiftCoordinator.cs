/*
 * Opens and closes a cash register's shift, coordinating it with the fiscal provider's shift when
 * the fiscal settings enable both fiscalisation and shift linking; otherwise only the local shift
 * changes. Settings and secrets are reloaded on each call, so a change takes effect at the next
 * open or close. In linked mode the remote step runs first, and a remote failure propagates before
 * the local shift changes. A failure to record the local link becomes a Warning on the result
 * instead of an exception.
 */
using System;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Opens and closes the local cash shift; in linked mode the Checkbox shift goes with it. On
    /// open the fiscal shift opens first, so no linked sale is taken without one; on close the
    /// fiscal queue must be empty and the fiscal shift closes before the local one.
    /// </summary>
    public sealed class CashFiscalShiftCoordinator
    {
        private readonly CheckBoxSettingsService _settings = new CheckBoxSettingsService();
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalRepository _fiscal = new FiscalRepository();

        public bool IsLinkedModeEnabled()
        {
            var settings = _settings.Load();
            // Linked mode needs both flags; linking alone without fiscalisation enabled counts as
            // unlinked.
            return settings.Enabled && settings.LinkCashAndFiscalShifts;
        }

        public async Task<CashFiscalShiftResult> OpenAsync(long cashRegisterId, decimal openingBalance, long userId)
        {
            // The entitlement is checked before any shift is opened, in both modes.
            DesktopEntitlement.DemandBusinessWrite();
            if (!IsLinkedModeEnabled())
            {
                long localOnly = _cash.OpenShift(cashRegisterId, openingBalance, userId);
                return new CashFiscalShiftResult { LocalCashShiftId = localOnly, Message = "Касову зміну #" + localOnly + " відкрито." };
            }
            var api = new CheckBoxApiService(_settings.Load(), _settings.LoadSecrets());
            var status = await api.GetStatusAsync().ConfigureAwait(false);
            // A remote shift that is already open is reused, not opened a second time.
            if (!status.HasOpenShift) status = await api.OpenShiftAsync().ConfigureAwait(false);
            // The local shift opens only after the remote one is confirmed open; if this throws,
            // the remote shift stays open.
            long localShiftId = _cash.OpenShift(cashRegisterId, openingBalance, userId);
            string warning = null;
            // The link row records the remote status against the new local shift id; failing to
            // write it does not undo either shift.
            try { _fiscal.UpsertShift(status, localShiftId); }
            catch (Exception ex) { warning = "Фіскальну зміну відкрито, але локальний зв’язок не записано: " + ex.Message; }
            return new CashFiscalShiftResult
            {
                LinkedMode = true,
                LocalCashShiftId = localShiftId,
                Message = "Відкрито касову зміну #" + localShiftId + " та фіскальну зміну Checkbox " + status.ShiftId + ".",
                Warning = warning
            };
        }

        public async Task<CashFiscalShiftResult> CloseAsync(long cashRegisterId, decimal actualClosingBalance, long userId)
        {
            if (!IsLinkedModeEnabled())
            {
                var closedLocal = _cash.CloseShift(cashRegisterId, actualClosingBalance, userId);
                // CloseShift may return null, and then the result carries no shift id.
                return new CashFiscalShiftResult { LocalCashShiftId = closedLocal?.Id, Message = "Касову зміну закрито." };
            }
            var queue = _fiscal.GetQueueStats();
            // The three counters are added, e.g. two pending and one error give 3, and nothing is
            // closed while the sum is above zero.
            if (queue.Pending + queue.NeedsReview + queue.Errors > 0)
                throw new InvalidOperationException("У фіскальній черзі є незавершені чеки (" + (queue.Pending + queue.NeedsReview + queue.Errors)
                    + "). Завершіть їх перед закриттям зміни.");
            // The open local shift is fetched before any remote call, so its id is still known
            // after it closes.
            var local = _cash.GetOpenShift(cashRegisterId) ?? throw new InvalidOperationException("Відкритої касової зміни немає.");
            var api = new CheckBoxApiService(_settings.Load(), _settings.LoadSecrets());
            var status = await api.GetStatusAsync().ConfigureAwait(false);
            // With no open remote shift the remote close is skipped, but the status is still
            // recorded and the local shift still closes.
            if (status.HasOpenShift)
            {
                // A provider shift the local shift lost track of is bound first, so its close is recorded.
                if (_fiscal.GetShiftForLocalCashShift(local.Id) == null) _fiscal.RecoverLegacyShiftForClose(status, local.Id);
                status = await api.CloseShiftAsync().ConfigureAwait(false);
            }
            string warning = null;
            try { _fiscal.UpsertShift(status, local.Id); }
            catch (Exception ex) { warning = "Фіскальну зміну закрито, але локальний стан не записано: " + ex.Message; }
            // The local shift closes last; its return value is unused because the id was taken
            // earlier.
            _cash.CloseShift(cashRegisterId, actualClosingBalance, userId);
            return new CashFiscalShiftResult
            {
                LinkedMode = true,
                LocalCashShiftId = local.Id,
                Message = "Фіскальну зміну Checkbox закрито, касову зміну #" + local.Id + " закрито.",
                Warning = warning
            };
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Offers the MINI-T400ME X report when a cash shift opens and the Z report when it closes, each
    /// only when its setting asks for it. The report prints in the background, so the cash shift
    /// never waits for or depends on the printer.
    /// </summary>
    internal static class MiniT400ShiftReportPrompt
    {
        internal static async void Offer(User user, Window owner, bool closeShift)
        {
            try
            {
                MiniT400Settings settings = new MiniT400SettingsService().Load();
                if (!settings.Enabled || !(closeShift ? settings.AskZReportOnShiftClose : settings.AskXReportOnShiftOpen)
                    || !PermissionService.Has(user, "rro.minit400.manage")) return;
                if (MessageBox.Show(owner, "Надрукувати " + (closeShift ? "Z-звіт" : "X-звіт") + " на MINI-T400ME?", "MINI-T400ME",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await Task.Run(() => new MiniT400Service().PrintReport(closeShift));
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("mini-t400-shift-report", ex);
                MessageBox.Show(owner, ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}

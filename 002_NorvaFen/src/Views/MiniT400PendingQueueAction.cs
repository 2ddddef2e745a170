/*
 * Checks the caller's permission, then reads the service's recovery summary. If nothing is
 * pending, it reports that and stops. Otherwise it can ask a Yes/No question, where the default is
 * No. It then processes a capped batch off the UI thread and reports the outcome counts, a freshly
 * re-read pending total and the messages of unsuccessful results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views {
    internal static class MiniT400PendingQueueAction {
        internal static async Task RunAsync(Window owner, User user, MiniT400Service service, bool askConfirmation) {
            PermissionService.Demand(user, "rro.minit400.manage", "завершення очікуючих чеків MINI-T400ME");
            MiniT400RecoverySummary summary = service.GetRecoverySummary();
            // A zero or negative pending total only shows an information box.
            if (summary.PendingTotal <= 0) {
                MessageBox.Show(owner, "Очікуючих документів MINI-T400ME немає.\n\nЯкщо документ потребує перевірки, відкрийте MINI-T400 → Історія → Звірити. Невизначені результати не повторюються автоматично.", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (askConfirmation && MessageBox.Show(owner, "Завершити очікуючі документи MINI-T400ME?\n\nУ черзі: " + summary.PendingTotal + ". Буде послідовно оброблено до 20 документів. Документи з невизначеним результатом (NeedsReview) не повторюються.", "MINI-T400ME", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The batch is capped at 20: with 35 pending, 20 are requested, and with 7 pending, 7
            // are requested. The awaited continuation returns to the UI context for the message
            // box.
            List<MiniT400FiscalizationResult> results = await Task.Run(() => service.ProcessPendingDocuments(Math.Min(20, summary.PendingTotal)));
            // The flags are counted independently, so the categories need not add up to the
            // processed count. Any result without Success switches the icon to Warning.
            MessageBox.Show(owner, "Обробку черги MINI-T400ME завершено.\n\nОброблено: " + results.Count + ". Успішно: " + results.Count(x => x.Success) + ". Потрібна перевірка: " + results.Count(x => x.NeedsReview) + ". Заблоковано: " + results.Count(x => x.Blocked) + ".\nЗалишилось очікуючих: " + service.GetRecoverySummary().PendingTotal + (results.Any(x => !x.Success) ? "\n\n" + string.Join("\n", results.Where(x => !x.Success).Select(x => x.Message)) : string.Empty), "MINI-T400ME", MessageBoxButton.OK, results.Any(x => !x.Success) ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}

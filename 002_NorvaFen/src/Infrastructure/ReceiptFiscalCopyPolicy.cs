/*
 * Decides from a sale's status fields whether a fiscal receipt copy may be requested, and returns
 * that decision with a reason for the user. Evaluate checks in a fixed order: an unposted sale,
 * then any fiscalization not yet Done, then the one allowed case, then two refusal cases. The
 * first match wins, and only one path sets CanRequestMiniCopy.
 */
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds the result of Evaluate; the setters are internal, so only this assembly fills it in.
    /// </summary>
    public sealed class ReceiptFiscalCopyAvailability
    {
        public bool CanRequestMiniCopy { get; internal set; }
        public string Reason { get; internal set; }
    }

    /// <summary>
    /// Решает, можно ли для уже проведённого продажи формировать не товарный,
    /// а официальную копию фискального чека. Конкретная команда выбирается
    /// отдельно: MINI-T400 и Native ПРРО не используют один и тот же источник.
    /// </summary>
    public static class ReceiptFiscalCopyPolicy
    {
        public static ReceiptFiscalCopyAvailability Evaluate(Sale sale)
        {
            // A null sale, a non-positive Id, or a status other than Posted (compared
            // case-insensitively) all stop here.
            if (sale == null || sale.Id <= 0
                || !string.Equals(sale.Status, "Posted",
                    System.StringComparison.OrdinalIgnoreCase))
                return Block("Продаж не проведено. Фіскальна копія недоступна.");

            // A non-blank status that is not Done on either channel means fiscalization is
            // unconfirmed. Blank statuses pass this check.
            if ((!string.IsNullOrWhiteSpace(sale.MiniT400Status)
                    && !string.Equals(sale.MiniT400Status, "Done",
                        System.StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(sale.FiscalStatus)
                    && !string.Equals(sale.FiscalStatus, "Done",
                        System.StringComparison.OrdinalIgnoreCase)))
                return Block("Фіскалізацію не підтверджено. Спочатку перевірте чергу або центр відновлення ПРРО. "
                    + "Друк нового продажу не виконується.");

            // Для MINI-T400 копия доступна только для последнего закрытого чека
            // и строго через официальную команду OF.
            if (string.Equals(sale.MiniT400Status, "Done", System.StringComparison.OrdinalIgnoreCase)
                && sale.MiniT400ReceiptNumber.GetValueOrDefault() > 0
                && string.IsNullOrWhiteSpace(sale.FiscalStatus))
            {
                // Reached only when the device status is Done, a receipt number above zero is
                // known and FiscalStatus is blank. A sale that is Done on both channels falls
                // through to the next refusal.
                return new ReceiptFiscalCopyAvailability
                {
                    CanRequestMiniCopy = true,
                    Reason = "MINI-T400: офіційна команда OF лише для останнього закритого чека. "
                        + "Номер буде перевірено на апараті перед друком. Старіші чеки — через КСЕФ."
                };
            }

            // Локальный или пользовательский товарный чек не представляется
            // фискальной копией.
            if (string.Equals(sale.FiscalStatus, "Done", System.StringComparison.OrdinalIgnoreCase))
            {
                return Block("Фіскалізація CheckBox підтверджена, але перевірений друк оригіналу "
                    + "провайдера ще не підключений. Отримайте оригінал у кабінеті CheckBox. "
                    + "Локальний товарний чек не є фіскальною копією.");
            }

            return Block("Підтвердженої фіскальної копії для цього продажу немає. "
                + "Для Native ПРРО отримання перевіреного оригіналу ще не підключене. "
                + "Товарний чек можна надрукувати окремо.");
        }

        /// <summary>
        /// Leaves CanRequestMiniCopy at its default of false.
        /// </summary>
        private static ReceiptFiscalCopyAvailability Block(string reason)
        {
            return new ReceiptFiscalCopyAvailability { Reason = reason };
        }
    }
}

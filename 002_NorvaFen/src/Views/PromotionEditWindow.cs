using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// Creates or edits a promotion; the repository checks the rules (scope, discount, dates,
    /// promo code, revision) when it saves. The static helpers are the field layout the
    /// promotions and loyalty screens share.
    /// </summary>
    public sealed class PromotionEditWindow : Window
    {
        private static readonly string[] Scopes = { "All", "Category", "Product" };
        private static readonly string[] Discounts = { "Percent", "Amount", "FixedPrice" };

        public PromotionEditWindow(Promotion promotion, User user)
        {
            var p = promotion ?? new Promotion();
            var body = DialogUi.Body(this, p.Id > 0 ? "Акція · " + p.Name : "Нова акція", 460);
            var name = Field(body, "Назва *", new TextBox { Text = p.Name });
            var scope = Field(body, "Діє на", Choices(new ComboBox(), "Усі товари", "Групу товарів (код групи)", "Товар (код товару)"));
            scope.SelectedIndex = Math.Max(0, Array.IndexOf(Scopes, p.ScopeType));
            var scopeId = Field(body, "Код групи або товару", new TextBox { Text = p.ScopeId?.ToString(CultureInfo.InvariantCulture) });
            var type = Field(body, "Знижка", Choices(new ComboBox(), "Відсоток", "Сума з одиниці, грн", "Фіксована ціна, грн"));
            type.SelectedIndex = Math.Max(0, Array.IndexOf(Discounts, p.DiscountType));
            var value = Field(body, "Значення", new TextBox { Text = p.DiscountValue.ToString("0.##") });
            var minimum = Field(body, "Мінімальна кількість", new TextBox { Text = p.MinimumQuantity.ToString("0.###") });
            var starts = Field(body, "Початок", new DatePicker { SelectedDate = p.StartsAt });
            var ends = Field(body, "Завершення (порожньо — без завершення)", new DatePicker { SelectedDate = p.EndsAt });
            var code = Field(body, "Промокод (необов’язково)", new TextBox { Text = p.PromoCode });
            var active = new CheckBox { Content = "Активна", IsChecked = p.IsActive, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(active);
            DialogUi.Buttons(this, body, "Зберегти", () =>
            {
                p.Name = name.Text; p.PromoCode = code.Text; p.IsActive = active.IsChecked == true;
                p.ScopeType = Scopes[Math.Max(0, scope.SelectedIndex)];
                p.ScopeId = p.ScopeType == "All" ? (long?)null : (long)Number(scopeId.Text);
                p.DiscountType = Discounts[Math.Max(0, type.SelectedIndex)];
                p.DiscountValue = Number(value.Text); p.MinimumQuantity = Number(minimum.Text);
                p.StartsAt = (starts.SelectedDate ?? DateTime.Today).Date; p.EndsAt = ends.SelectedDate?.Date;
                new PromotionManagementRepository().Save(p, user.Id);
                return true;
            });
        }

        public static T Field<T>(Panel panel, string caption, T control) where T : FrameworkElement => DialogUi.Field(panel, caption, control);

        public static ComboBox Choices(ComboBox box, params string[] items)
        {
            box.ItemsSource = items;
            box.SelectedIndex = 0;
            return box;
        }

        /// <summary>
        /// A comma or a dot as decimal separator; anything that is not a number is refused.
        /// </summary>
        public static decimal Number(string text) => DialogUi.Amount(text) ?? throw new InvalidOperationException("Вкажіть число, наприклад 10 або 12,5.");
    }
}

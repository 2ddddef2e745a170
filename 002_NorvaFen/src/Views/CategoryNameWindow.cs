/*
 * Adds a new product category or renames an existing one from the same dialog. Index 0 of the
 * combo is a placeholder meaning "new", and the name box follows the choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>Adds a product category, or renames the one chosen.</summary>
    public sealed class CategoryNameWindow : Window
    {
        public CategoryNameWindow(User user)
        {
            // Checked in the constructor, so a user without the permission gets an exception and
            // no window is built.
            PermissionService.Demand(user, "categories.manage", "керування категоріями");
            var repository = new ProductRepository();
            // The placeholder has no id. Every later entry is a real category from the repository.
            var choices = new List<ProductCategory> { new ProductCategory { Name = "(нова категорія)" } };
            choices.AddRange(repository.GetCategories());
            var body = DialogUi.Body(this, "Категорія");
            var category = DialogUi.Field(body, "Категорія", new ComboBox { ItemsSource = choices, SelectedIndex = 0 });
            var name = DialogUi.Field(body, "Назва *", new TextBox());
            // Picking an existing category copies its name for editing; going back to the
            // placeholder clears the box.
            category.SelectionChanged += (_, __) => name.Text = category.SelectedIndex > 0 ? ((ProductCategory)category.SelectedItem).Name : string.Empty;
            DialogUi.Buttons(this, body, "Зберегти", () =>
            {
                // Any index above 0 renames the chosen category's id; index 0 adds a new one. Name
                // validation is left to the repository.
                if (category.SelectedIndex > 0) repository.RenameCategory(((ProductCategory)category.SelectedItem).Id, name.Text);
                else repository.AddCategory(name.Text);
                return true;
            });
            Loaded += (_, __) => name.Focus();
        }
    }
}

/*
 * Dialog for creating or editing a legal entity for the fiscal register. Given an existing record,
 * it prefills the fields. On a valid save it copies the trimmed inputs into EntityName, EntityType
 * and TaxId and sets DialogResult to true. Callers should read those properties only after
 * ShowDialog returns true, because until then they stay null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PrroLegalEntityWindow
    {
        public PrroLegalEntityWindow() : this(null)
        {
        }

        public PrroLegalEntityWindow(LegalEntityRecord existing)
        {
            InitializeComponent();
            if (existing != null)
            {
                Title = "Редагування суб'єкта для ПРРО";
                NameTextBox.Text = existing.Name ?? string.Empty;
                TaxIdTextBox.Text = existing.TaxId ?? string.Empty;
                // Only an EntityType equal to LegalEntity, ignoring case, selects the second item;
                // null or any other value selects the first. Save later reads the chosen item's
                // Tag, not this index.
                TypeComboBox.SelectedIndex = string.Equals(existing.EntityType, "LegalEntity", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }
            // Focusing after Loaded, once the controls are live, puts the cursor in the name box
            // with its prefilled text selected so typing replaces it.
            Loaded += delegate
            {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            };
        }

        public string EntityName { get; private set; }
        public string EntityType { get; private set; }
        public string TaxId { get; private set; }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Preview handling catches Escape and Return at window level before the focused control
        /// sees them, so Return saves exactly like the Save button.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                Save();
            }
        }

        private void Save()
        {
            string name = (NameTextBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Вкажіть назву ФОП або юридичної особи.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return;
            }

            var selectedType = TypeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
            EntityName = name;
            // Falls back to FOP when nothing is selected or the item's Tag is not a string.
            EntityType = selectedType == null ? "FOP" : selectedType.Tag as string ?? "FOP";
            // The tax id is trimmed but not validated, so an empty value is accepted.
            TaxId = (TaxIdTextBox.Text ?? string.Empty).Trim();
            DialogResult = true;
        }
    }
}

/*
 * Dialog for creating or editing a fiscal register profile tied to a legal entity. The entity list
 * holds active entities, plus the profile's current entity when editing even if it is inactive.
 * Save requires a selected entity and a non-empty name, copies the trimmed values into the public
 * properties and sets DialogResult to true. Callers should read the properties only after that,
 * since they keep default values otherwise. In edit mode the default flag is shown but locked, so
 * IsDefault just echoes the stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PrroProfileWindow
    {
        public PrroProfileWindow(IEnumerable<LegalEntityRecord> entities) : this(entities, null)
        {
        }

        public PrroProfileWindow(IEnumerable<LegalEntityRecord> entities, FiscalProfile existing)
        {
            InitializeComponent();
            var available = (entities ?? Enumerable.Empty<LegalEntityRecord>())
                .Where(x => x.IsActive || (existing != null && x.Id == existing.LegalEntityId))
                .ToList();
            EntityComboBox.ItemsSource = available;

            if (existing == null)
            {
                if (available.Count > 0)
                {
                    EntityComboBox.SelectedIndex = 0;
                }
            }
            else
            {
                Title = "Редагування native ПРРО";
                // Matching by Id rather than by reference selects the entity even though the list
                // holds different instances; if none match, nothing is selected and Save asks for
                // an entity.
                EntityComboBox.SelectedItem = available.FirstOrDefault(x => x.Id == existing.LegalEntityId);
                NameTextBox.Text = existing.Name ?? string.Empty;
                FiscalNumberTextBox.Text = existing.FiscalNumber ?? string.Empty;
                ConfigKeyTextBox.Text = existing.ProviderConfigKey ?? string.Empty;
                DefaultCheckBox.IsChecked = existing.IsDefault;
                // Locked in edit mode with its label replaced, so saving an edit cannot change the
                // default flag.
                DefaultCheckBox.IsEnabled = false;
                DefaultCheckBox.Content = "ПРРО за замовчуванням змінюється окремою кнопкою в Control Center";
            }

            Loaded += delegate
            {
                NameTextBox.Focus();
            };
        }

        public long LegalEntityId { get; private set; }
        public string ProfileName { get; private set; }
        public string FiscalNumber { get; private set; }
        public string ProviderConfigKey { get; private set; }
        public bool IsDefault { get; private set; }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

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
            var selected = EntityComboBox.SelectedItem as LegalEntityRecord;
            if (selected == null)
            {
                // Reached when the entity list is empty or nothing matched the stored id; the
                // warning asks the user to create an active entity first.
                MessageBox.Show("Спочатку створіть активного ФОП/юридичну особу.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string name = (NameTextBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Вкажіть назву ПРРО профілю.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return;
            }

            LegalEntityId = selected.Id;
            ProfileName = name;
            // The fiscal number and config key are trimmed but not validated, so either may be
            // empty.
            FiscalNumber = (FiscalNumberTextBox.Text ?? string.Empty).Trim();
            ProviderConfigKey = (ConfigKeyTextBox.Text ?? string.Empty).Trim();
            IsDefault = DefaultCheckBox.IsChecked == true;
            DialogResult = true;
        }
    }
}

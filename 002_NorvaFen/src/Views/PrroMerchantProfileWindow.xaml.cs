/*
 * Dialog for creating or editing a merchant profile linked to a legal entity. The entity list
 * holds active entities, plus the currently linked one when editing even if it is inactive, so an
 * existing link can still be shown. The public properties read the controls live and trimmed. The
 * Save handler checks entity, name and provider key in that order, reports the first failure in
 * ErrorText and only then sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PrroMerchantProfileWindow
    {
        public PrroMerchantProfileWindow(IEnumerable<LegalEntityRecord> entities)
            : this(entities, null)
        {
        }

        public PrroMerchantProfileWindow(IEnumerable<LegalEntityRecord> entities, PrroMerchantProfileRecord existing)
        {
            InitializeComponent();
            EntityBox.ItemsSource = (entities ?? Enumerable.Empty<LegalEntityRecord>())
                .Where(x => x.IsActive || (existing != null && x.Id == existing.LegalEntityId))
                .ToList();

            if (existing == null)
            {
                if (EntityBox.Items.Count > 0)
                {
                    EntityBox.SelectedIndex = 0;
                }

                // Each new profile gets a distinct default key: merchant- followed by the GUID's
                // 32 hex digits without dashes.
                ProviderKeyBox.Text = "merchant-" + Guid.NewGuid().ToString("N");
            }
            else
            {
                // If no listed item matches the linked id, nothing is selected and Save then
                // reports the missing entity.
                EntityBox.SelectedValue = existing.LegalEntityId;
                NameBox.Text = existing.Name ?? string.Empty;
                ProviderKeyBox.Text = existing.ProviderKey ?? string.Empty;
                MerchantLabelBox.Text = existing.MerchantLabel ?? string.Empty;
                TerminalLabelBox.Text = existing.TerminalLabel ?? string.Empty;
            }

            Loaded += delegate
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        /// <summary>
        /// Convert.ToInt64 turns a null selection into 0, so read this only after a successful
        /// save, which requires a selection.
        /// </summary>
        public long LegalEntityId { get { return Convert.ToInt64(EntityBox.SelectedValue); } }
        public string ProfileName { get { return (NameBox.Text ?? string.Empty).Trim(); } }
        public string ProviderKey { get { return (ProviderKeyBox.Text ?? string.Empty).Trim(); } }
        public string MerchantLabel { get { return (MerchantLabelBox.Text ?? string.Empty).Trim(); } }
        public string TerminalLabel { get { return (TerminalLabelBox.Text ?? string.Empty).Trim(); } }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cleared first so an earlier error does not linger after the user corrects it.
            ErrorText.Text = string.Empty;

            if (EntityBox.SelectedItem == null)
            {
                ErrorText.Text = "Виберіть ФОП/юр. особу.";
                return;
            }

            if (ProfileName.Length == 0)
            {
                ErrorText.Text = "Вкажіть назву merchant-профілю.";
                NameBox.Focus();
                return;
            }

            if (ProviderKey.Length == 0)
            {
                ErrorText.Text = "Provider key не може бути порожнім.";
                ProviderKeyBox.Focus();
                return;
            }

            DialogResult = true;
        }
    }
}

/*
 * Lets the user find one product by several filters and hands it back as SelectedProduct. When
 * live search is checked, text edits restart a debounce timer. The timer, the search button, Down
 * and Enter keys, and the card menu all go through ReloadAsync. ReloadAsync runs at most one query
 * at a time and discards results whose text filters no longer match the boxes. Choosing fetches
 * the product again by id, and CompleteDialog finishes the window once. In exact-barcode mode, a
 * non-blank barcode bypasses the other filters and yields only active products.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class ProductPickerWindow : Window
    {
        private readonly ProductRepository _repository = new ProductRepository();
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// This cap is passed to SearchAdvanced. When the row count reaches it, the count text asks
        /// the user to narrow the search.
        /// </summary>
        private const int SearchResultLimit = 300;
        private readonly bool _exactBarcode;
        private readonly User _currentUser;
        /// <summary>
        /// These fields are used only by ReloadAsync. They are touched on the UI thread, because
        /// the awaits in these handlers resume on the dispatcher.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;
        private TaskCompletionSource<bool> _reloadDone;
        /// <summary>
        /// Set once in CompleteDialog. After that, Choose and the key handlers stop acting.
        /// </summary>
        private bool _dialogCompletionStarted;

        public Product SelectedProduct { get; private set; }

        /// <summary>
        /// All parameters are optional. Initial texts are trimmed and placed in the boxes before
        /// the first search.
        /// </summary>
        public ProductPickerWindow(string initialName = null, string initialBarcode = null, bool exactBarcode = false, User currentUser = null)
        {
            InitializeComponent();
            _exactBarcode = exactBarcode;
            _currentUser = currentUser;
            if (!string.IsNullOrWhiteSpace(initialName))
            {
                NameBox.Text = initialName.Trim();
            }
            if (!string.IsNullOrWhiteSpace(initialBarcode))
            {
                BarcodeBox.Text = initialBarcode.Trim();
            }

            // Debounce: each text change restarts the timer, so the search runs 250 ms after the
            // last keystroke.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchTimer.Tick += async (s, e) =>
            {
                // The timer is stopped first so that each restart yields a single tick.
                _searchTimer.Stop();
                await ReloadAsync();
            };
            // The first search runs on load. Focus then goes to the name box if a name was given,
            // otherwise to the barcode box if a barcode was given, otherwise to the name box.
            Loaded += async (s, e) =>
            {
                await ReloadAsync();
                if (!string.IsNullOrWhiteSpace(initialName))
                {
                    NameBox.Focus();
                    NameBox.SelectAll();
                }
                else if (!string.IsNullOrWhiteSpace(initialBarcode))
                {
                    BarcodeBox.Focus();
                    BarcodeBox.SelectAll();
                }
                else
                {
                    NameBox.Focus();
                }
            };
            // Stops a pending tick from searching after the window has closed.
            Closed += (s, e) => _searchTimer.Stop();
        }

        /// <summary>
        /// Only one search runs at a time. A call made while one is running sets _reloadPending
        /// and waits for the running loop, which repeats, so the latest input wins.
        /// </summary>
        private async Task ReloadAsync()
        {
            // A second caller does not start its own query. It waits for the running loop, which
            // repeats because of the pending flag, so that caller's input is served before it
            // resumes.
            if (_reloadRunning)
            {
                _reloadPending = true;
                await _reloadDone.Task;
                return;
            }
            _reloadRunning = true;
            _reloadDone = new TaskCompletionSource<bool>();
            try
            {
                do
                {
                    // The flag is cleared before the boxes are read. A call arriving during the
                    // query below sets it again and forces another pass.
                    _reloadPending = false;
                    decimal? priceFrom;
                    decimal? priceTo;
                    decimal? stockFrom;
                    decimal? stockTo;
                    // Blank bounds become null and are accepted. Any unparsable bound stops the
                    // loop with a status message and leaves the grid unchanged.
                    if (!TryOptionalDecimal(PriceFromBox.Text, out priceFrom) ||
                        !TryOptionalDecimal(PriceToBox.Text, out priceTo) ||
                        !TryOptionalDecimal(StockFromBox.Text, out stockFrom) ||
                        !TryOptionalDecimal(StockToBox.Text, out stockTo))
                    {
                        SearchStatusText.Text = "Перевірте числові межі.";
                        break;
                    }

                    var criteria = new ProductSearchCriteria
                    {
                        InternalCode = CodeBox.Text,
                        Name = NameBox.Text,
                        Sku = SkuBox.Text,
                        Barcode = BarcodeBox.Text,
                        Category = CategoryBox.Text,
                        PriceFrom = priceFrom,
                        PriceTo = priceTo,
                        StockFrom = stockFrom,
                        StockTo = stockTo
                    };
                    // The barcode text and criteria are captured here on the UI thread, because
                    // controls cannot be read inside Task.Run.
                    string exactBarcodeText = BarcodeBox.Text ?? string.Empty;

                    SearchStatusText.Text = string.Empty;
                    var rows = await Task.Run(() =>
                    {
                        if (_exactBarcode && !string.IsNullOrWhiteSpace(exactBarcodeText))
                        {
                            return _repository.GetProductsByBarcodeExact(exactBarcodeText.Trim())
                                .Where(x => x.IsActive).ToList();
                        }
                        return _repository.SearchAdvanced(criteria, SearchResultLimit, true).ToList();
                    });
                    // If the window closed during the query, the rows are dropped. The finally
                    // block still releases any waiters.
                    if (!IsLoaded)
                    {
                        return;
                    }
                    // The text filters captured before the query are compared with the current
                    // boxes. For example, if the user typed "моло" while "мол" was being searched,
                    // those rows are discarded and the loop runs again. Numeric bounds are not
                    // part of this comparison.
                    bool criteriaChanged = !string.Equals(exactBarcodeText, BarcodeBox.Text ?? string.Empty, StringComparison.Ordinal) ||
                        !string.Equals(criteria.InternalCode ?? string.Empty, CodeBox.Text ?? string.Empty, StringComparison.Ordinal) ||
                        !string.Equals(criteria.Name ?? string.Empty, NameBox.Text ?? string.Empty, StringComparison.Ordinal) ||
                        !string.Equals(criteria.Sku ?? string.Empty, SkuBox.Text ?? string.Empty, StringComparison.Ordinal) ||
                        !string.Equals(criteria.Category ?? string.Empty, CategoryBox.Text ?? string.Empty, StringComparison.Ordinal);
                    if (_reloadPending || criteriaChanged)
                    {
                        _reloadPending = true;
                        // In a do-while, continue jumps to the loop condition, which sees the
                        // pending flag and repeats while the window is loaded.
                        continue;
                    }
                    ProductsGrid.ItemsSource = rows;
                    // The "first N" message appears only outside exact-barcode mode when the rows
                    // reached the cap, for example 300 rows. Otherwise the plain count is shown.
                    FoundText.Text = rows.Count >= SearchResultLimit && !_exactBarcode
                        ? "Показано перші " + SearchResultLimit + " товарів — уточніть пошук."
                        : "Знайдено товарів: " + rows.Count;
                    if (rows.Count > 0)
                    {
                        // The first row is preselected so that Enter in the grid chooses it.
                        ProductsGrid.SelectedIndex = 0;
                        ProductsGrid.ScrollIntoView(rows[0]);
                    }
                } while (_reloadPending && IsLoaded);
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    SearchStatusText.Text = "Помилка пошуку: " + ex.Message;
                }
            }
            finally
            {
                // Runs on every exit: success, break, early return or error. Completing the source
                // releases every caller awaiting this run.
                _reloadRunning = false;
                _reloadDone.SetResult(true);
            }
        }

        private void FilterBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores edits made before Loaded, such as the initial texts set in the constructor,
            // and edits made while live search is off.
            if (!IsLoaded || !LiveSearchBox.IsChecked.GetValueOrDefault())
            {
                return;
            }
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>
        /// Both keys search at once. Down then moves focus to the grid and selects the first row if
        /// none is selected. Enter chooses directly when exactly one row remains, otherwise it
        /// focuses the grid. The checks after each await are needed because the dialog may have
        /// completed or closed during the wait.
        /// </summary>
        private async void FilterBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                e.Handled = true;
                _searchTimer.Stop();
                await ReloadAsync();
                if (_dialogCompletionStarted || !IsLoaded)
                {
                    return;
                }
                ProductsGrid.Focus();
                if (ProductsGrid.SelectedIndex < 0 && ProductsGrid.Items.Count > 0)
                {
                    ProductsGrid.SelectedIndex = 0;
                }
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                _searchTimer.Stop();
                await ReloadAsync();
                if (_dialogCompletionStarted || !IsLoaded)
                {
                    return;
                }
                if (ProductsGrid.Items.Count == 1)
                {
                    Choose();
                }
                else
                {
                    ProductsGrid.Focus();
                }
            }
        }

        /// <summary>
        /// The window-level preview event lets F2, F3 and F4 jump to the code, name and barcode
        /// boxes whichever control has focus.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                CodeBox.Focus();
                CodeBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                NameBox.Focus();
                NameBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F4)
            {
                BarcodeBox.Focus();
                BarcodeBox.SelectAll();
                e.Handled = true;
            }
        }

        private async void SearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            _searchTimer.Stop();
            await ReloadAsync();
        }

        private void ChooseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Choose();
        }

        private void ProductsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Choose();
        }

        private void ProductsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The row under the pointer is selected so that the context menu acts on it. A click
            // outside any row yields null and is ignored.
            var row = ItemsControl.ContainerFromElement(ProductsGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row == null)
            {
                return;
            }
            row.IsSelected = true;
            row.Focus();
        }

        /// <summary>
        /// After the card window closes, where the product may have been edited, the search reruns
        /// and the same product is reselected by id if it is still listed.
        /// </summary>
        private async void ProductCardMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selected = ProductsGrid.SelectedItem as Product;
            if (selected == null)
            {
                return;
            }
            long productId = selected.Id;
            var dialog = new ProductInfoWindow(_currentUser, productId)
            {
                Owner = this
            };
            dialog.ShowDialog();
            await ReloadAsync();
            var restored = ProductsGrid.Items.Cast<Product>().FirstOrDefault(x => x.Id == productId);
            if (restored != null)
            {
                ProductsGrid.SelectedItem = restored;
                ProductsGrid.ScrollIntoView(restored);
            }
        }

        /// <summary>
        /// Enter chooses the selected row, or the first row if none is selected. Handled stops the
        /// grid's own Enter handling.
        /// </summary>
        private void ProductsGrid_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
            {
                return;
            }
            if (ProductsGrid.SelectedItem == null && ProductsGrid.Items.Count > 0)
            {
                ProductsGrid.SelectedIndex = 0;
            }
            Choose();
            e.Handled = true;
        }

        /// <summary>
        /// The product is fetched again by id, so the caller gets the stored record rather than the
        /// search row. If it is gone, nothing happens and the dialog stays open.
        /// </summary>
        private void Choose()
        {
            if (_dialogCompletionStarted)
            {
                return;
            }
            var selected = ProductsGrid.SelectedItem as Product;
            if (selected == null)
            {
                return;
            }
            var product = _repository.GetById(selected.Id);
            if (product == null)
            {
                return;
            }
            SelectedProduct = product;
            CompleteDialog(true);
        }

        /// <summary>
        /// The flag makes completion one-shot. Setting DialogResult closes a modal window.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
            {
                return;
            }
            _dialogCompletionStarted = true;
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Якщо вікно показано не як діалог, DialogResult кидає виняток;
                // тоді просто закриваємо вікно.
                Close();
            }
        }

        /// <summary>
        /// Blank input counts as success with null. Otherwise spaces are removed and commas become
        /// dots before parsing with the invariant culture. For example, "1 234,5" becomes "1234.5",
        /// which parses to 1234.5, while "abc" returns false.
        /// </summary>
        private static bool TryOptionalDecimal(string text, out decimal? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            decimal parsed;
            if (!decimal.TryParse(text.Trim().Replace(" ", string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Completes with false. SelectedProduct stays null unless Choose set it earlier.
            CompleteDialog(false);
        }
    }
}

/*
 * Remembers DataGrid column widths and window placement across runs in two key=value files handled
 * by IniSettingsFile. Initialize hooks every DataGrid's Loaded and Unloaded events, restoring
 * widths on load and saving them on unload. WindowPlacementBehavior.Attach applies a window's
 * saved bounds at once and saves them when it closes. Each save rereads and rewrites the whole
 * file, so entries for other grids and windows are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Column widths of named DataGrids (and of grids marked to remember their layout) are kept in
    /// data-grid-layout.ini as "Window.Grid.Column=width".
    /// </summary>
    public static class DataGridColumnLayoutBehavior
    {
        public static readonly DependencyProperty RememberLayoutProperty =
            DependencyProperty.RegisterAttached("RememberLayout", typeof(bool), typeof(DataGridColumnLayoutBehavior), new PropertyMetadata(false));

        private static bool _initialized;

        public static void SetRememberLayout(DataGrid grid, bool value) => grid.SetValue(RememberLayoutProperty, value);

        public static void Initialize()
        {
            // The guard keeps a second call from registering the class handlers again, which would
            // restore and save each grid twice.
            if (_initialized) return;
            _initialized = true;
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, args) => RestoreNow(sender as DataGrid)));
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.UnloadedEvent, new RoutedEventHandler((sender, args) => SaveNow(sender as DataGrid)));
        }

        private static string Key(DataGrid grid)
        {
            // Only grids with a Name or with RememberLayout set are tracked. For any other grid,
            // null means nothing is restored or saved.
            if (grid == null || (string.IsNullOrEmpty(grid.Name) && !(bool)grid.GetValue(RememberLayoutProperty))) return null;
            Window window = Window.GetWindow(grid);
            // Example: grid "ProductsGrid" in MainWindow gives "MainWindow.ProductsGrid". A grid
            // not in a window uses "View", and an unnamed remembered grid uses "Grid".
            return (window == null ? "View" : window.GetType().Name) + "." + (string.IsNullOrEmpty(grid.Name) ? "Grid" : grid.Name);
        }

        /// <summary>
        /// The header text names the column, or its index when the header is null. '=' is replaced
        /// because Read splits a line at its first '='.
        /// </summary>
        private static string ColumnKey(string grid, DataGridColumn column, int index) => grid + "." + (Convert.ToString(column.Header, CultureInfo.InvariantCulture) ?? index.ToString(CultureInfo.InvariantCulture)).Replace("=", " ");

        public static void RestoreNow(DataGrid grid)
        {
            string key = Key(grid);
            if (key == null) return;
            Dictionary<string, string> values = IniSettingsFile.Read(AppPaths.DataGridLayoutPath);
            // Widths that do not parse or fall outside 20–2000 DIP are ignored, and the column
            // keeps its declared width.
            for (int i = 0; i < grid.Columns.Count; i++)
                if (values.TryGetValue(ColumnKey(key, grid.Columns[i], i), out string text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double width) && width >= 20 && width <= 2000)
                    grid.Columns[i].Width = new DataGridLength(width);
        }

        public static void SaveNow(DataGrid grid)
        {
            string key = Key(grid);
            if (key == null || grid.Columns.Count == 0) return;
            Dictionary<string, string> values = IniSettingsFile.Read(AppPaths.DataGridLayoutPath);
            // Columns with zero ActualWidth keep their stored entry. Others are saved rounded to
            // whole DIP.
            for (int i = 0; i < grid.Columns.Count; i++)
                if (grid.Columns[i].ActualWidth > 0) values[ColumnKey(key, grid.Columns[i], i)] = grid.Columns[i].ActualWidth.ToString("0", CultureInfo.InvariantCulture);
            IniSettingsFile.Write(AppPaths.DataGridLayoutPath, values.ToList());
        }
    }

    /// <summary>Size, position and state of each window type, kept in window-layout.ini and restored when it loads.</summary>
    public static class WindowPlacementBehavior
    {
        private static readonly HashSet<Window> Attached = new HashSet<Window>();

        public static void Attach(Window window)
        {
            // Only manually sized windows are tracked. Attached.Add returns false for a window
            // already attached, so its handlers are added once.
            if (window == null || window.SizeToContent != SizeToContent.Manual || !Attached.Add(window)) return;
            string key = window.GetType().Name;
            Dictionary<string, string> values = IniSettingsFile.Read(AppPaths.WindowLayoutPath);
            // The entry is "left;top;width;height;state", e.g. "100;50;1200;800;Maximized". A
            // missing key gives an empty string, which fails the five-part check.
            string[] parts = values.Get(key).Split(';');
            if (parts.Length == 5 && parts.Take(4).All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                double left = double.Parse(parts[0], CultureInfo.InvariantCulture), top = double.Parse(parts[1], CultureInfo.InvariantCulture);
                double width = double.Parse(parts[2], CultureInfo.InvariantCulture), height = double.Parse(parts[3], CultureInfo.InvariantCulture);
                // A placement off every screen (a removed monitor) is not restored.
                if (width >= 200 && height >= 150 && left + width > SystemParameters.VirtualScreenLeft && top >= SystemParameters.VirtualScreenTop
                    && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                {
                    window.Left = left;
                    window.Top = top;
                    window.Width = width;
                    window.Height = height;
                    // Only Maximized is applied. A saved Normal or Minimized state opens the
                    // window normal at the saved bounds.
                    if (parts[4] == "Maximized") window.WindowState = WindowState.Maximized;
                }
            }
            window.Closing += (sender, args) =>
            {
                // RestoreBounds holds the normal-state bounds even while maximized, so a maximized
                // window keeps its earlier normal size.
                Rect bounds = window.RestoreBounds;
                if (bounds.IsEmpty || bounds.Width <= 0) return;
                Dictionary<string, string> current = IniSettingsFile.Read(AppPaths.WindowLayoutPath);
                current[key] = string.Join(";", new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }.Select(x => x.ToString("0", CultureInfo.InvariantCulture))) + ";" + window.WindowState;
                IniSettingsFile.Write(AppPaths.WindowLayoutPath, current.ToList());
            };
            // Drops the closed window so the static set does not keep holding it.
            window.Closed += (sender, args) => Attached.Remove(window);
        }
    }
}

/*
 * Translates the visible strings of WPF elements through LocalizationService when they load, and
 * keeps translating them as they change. Register installs one class-wide Loaded handler, so every
 * FrameworkElement passes through LocalizeElement. That method translates tooltips, window titles,
 * TextBlock text, string content and headers, and DataGrid column headers, skipping any property
 * that has a binding. For text, content and headers it also subscribes to value changes, tracked
 * per element in a weak table and dropped on Unloaded, while a thread-static flag keeps the writes
 * made during translation from re-entering the handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Localizes simple WPF text, content, header and tooltip values when elements load,
    /// and keeps unbound values translated when they change later.
    /// </summary>
    public static class UiLocalizationBehavior
    {
        /// <summary>
        /// Empty value type for the weak table; only the presence of a key matters.
        /// </summary>
        private sealed class Marker { }
        /// <summary>
        /// Marks elements already subscribed without keeping them alive once nothing else
        /// references them.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, Marker> Observed =
            new ConditionalWeakTable<DependencyObject, Marker>();
        /// <summary>
        /// These descriptors let value-change handlers be attached to individual objects; each is
        /// created once and shared.
        /// </summary>
        private static readonly DependencyPropertyDescriptor TextDescriptor =
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        private static readonly DependencyPropertyDescriptor ContentDescriptor =
            DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));
        private static readonly DependencyPropertyDescriptor HeaderDescriptor =
            DependencyPropertyDescriptor.FromProperty(HeaderedContentControl.HeaderProperty, typeof(HeaderedContentControl));
        private static readonly DependencyPropertyDescriptor ItemsHeaderDescriptor =
            DependencyPropertyDescriptor.FromProperty(HeaderedItemsControl.HeaderProperty, typeof(HeaderedItemsControl));
        /// <summary>
        /// Set while this class writes a translated value, so change notifications raised by that
        /// write are ignored; it is per thread because each UI thread has its own elements.
        /// </summary>
        [ThreadStatic]
        private static bool _applying;
        /// <summary>
        /// Keeps Register from attaching the class handler twice.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            // The class handler fires for Loaded on every FrameworkElement in the app, including
            // elements loaded later.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnElementLoaded));
        }

        private static void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            LocalizeElement(sender as FrameworkElement);
        }

        /// <summary>
        /// Does nothing for null, when the UI language is Ukrainian, or while another translation
        /// is being applied on this thread. Each property is handled on its own, so a control that
        /// matches several cases gets each one.
        /// </summary>
        public static void LocalizeElement(FrameworkElement element)
        {
            if (element == null || LocalizationService.IsUkrainian || _applying) return;
            try
            {
                _applying = true;
                var tip = element.ToolTip as string;
                string translatedTip;
                // The tooltip changes only when TryTranslate finds a translation, unlike the other
                // properties, which always take T's result.
                if (tip != null && LocalizationService.TryTranslate(tip, out translatedTip))
                    element.ToolTip = translatedTip;

                var window = element as Window;
                if (window != null) window.Title = LocalizationService.T(window.Title);

                var text = element as TextBlock;
                // Bound properties are left alone, since writing a local value would replace the
                // binding.
                if (text != null && !HasBinding(text, TextBlock.TextProperty))
                {
                    TranslateTextBlock(text);
                    Observe(text, TextDescriptor, OnTextChanged);
                }

                var content = element as ContentControl;
                if (content != null && !(element is TextBox) && !HasBinding(content, ContentControl.ContentProperty))
                {
                    // Only plain string content is translated; elements or other objects placed in
                    // Content are skipped.
                    var value = content.Content as string;
                    if (value != null)
                    {
                        content.Content = LocalizationService.T(value);
                        Observe(content, ContentDescriptor, OnContentChanged);
                    }
                }

                var header = element as HeaderedContentControl;
                if (header != null && !HasBinding(header, HeaderedContentControl.HeaderProperty))
                {
                    var value = header.Header as string;
                    if (value != null)
                    {
                        header.Header = LocalizationService.T(value);
                        Observe(header, HeaderDescriptor, OnHeaderChanged);
                    }
                }

                var itemsHeader = element as HeaderedItemsControl;
                if (itemsHeader != null && !HasBinding(itemsHeader, HeaderedItemsControl.HeaderProperty))
                {
                    var value = itemsHeader.Header as string;
                    if (value != null)
                    {
                        itemsHeader.Header = LocalizationService.T(value);
                        Observe(itemsHeader, ItemsHeaderDescriptor, OnItemsHeaderChanged);
                    }
                }

                // Column headers are translated once at load, and no change handler is registered
                // for them.
                var grid = element as DataGrid;
                if (grid != null)
                {
                    foreach (DataGridColumn column in grid.Columns)
                    {
                        var value = column.Header as string;
                        if (value != null) column.Header = LocalizationService.T(value);
                    }
                }
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// When the TextBlock has inlines, only unbound Run elements are rewritten, so their
        /// formatting survives; otherwise the whole Text is replaced.
        /// </summary>
        private static void TranslateTextBlock(TextBlock textBlock)
        {
            if (textBlock.Inlines.Count > 0)
            {
                // Inline text is a styled message: translate only static inline text.
                foreach (var inline in textBlock.Inlines)
                {
                    var run = inline as Run;
                    if (run != null && !HasBinding(run, Run.TextProperty))
                        run.Text = LocalizationService.T(run.Text);
                }
            }
            else
            {
                textBlock.Text = LocalizationService.T(textBlock.Text);
            }
        }

        /// <summary>
        /// These change handlers re-translate a value set later by code, skipping bound values and
        /// writes made by this class itself.
        /// </summary>
        private static void OnTextChanged(object sender, EventArgs e)
        {
            var text = sender as TextBlock;
            if (_applying || text == null || HasBinding(text, TextBlock.TextProperty)) return;
            try { _applying = true; TranslateTextBlock(text); }
            finally { _applying = false; }
        }

        private static void OnContentChanged(object sender, EventArgs e)
        {
            var content = sender as ContentControl;
            var value = content == null ? null : content.Content as string;
            if (_applying || content == null || value == null || HasBinding(content, ContentControl.ContentProperty)) return;
            try { _applying = true; content.Content = LocalizationService.T(value); }
            finally { _applying = false; }
        }

        private static void OnHeaderChanged(object sender, EventArgs e)
        {
            var header = sender as HeaderedContentControl;
            var value = header == null ? null : header.Header as string;
            if (_applying || header == null || value == null || HasBinding(header, HeaderedContentControl.HeaderProperty)) return;
            try { _applying = true; header.Header = LocalizationService.T(value); }
            finally { _applying = false; }
        }

        private static void OnItemsHeaderChanged(object sender, EventArgs e)
        {
            var header = sender as HeaderedItemsControl;
            var value = header == null ? null : header.Header as string;
            if (_applying || header == null || value == null || HasBinding(header, HeaderedItemsControl.HeaderProperty)) return;
            try { _applying = true; header.Header = LocalizationService.T(value); }
            finally { _applying = false; }
        }

        /// <summary>
        /// Subscribes at most once per object: the marker blocks a second registration until the
        /// Unloaded handler removes it along with the subscription, so a later load can register
        /// again.
        /// </summary>
        private static void Observe(DependencyObject target, DependencyPropertyDescriptor descriptor, EventHandler handler)
        {
            if (descriptor == null) return;
            Marker marker;
            if (Observed.TryGetValue(target, out marker)) return;
            Observed.Add(target, new Marker());
            descriptor.AddValueChanged(target, handler);
            var element = target as FrameworkElement;
            if (element != null)
            {
                // The handler is detached on unload and attached again by the next load.
                RoutedEventHandler unloaded = null;
                unloaded = (s, args) =>
                {
                    element.Unloaded -= unloaded;
                    descriptor.RemoveValueChanged(target, handler);
                    Observed.Remove(target);
                };
                element.Unloaded += unloaded;
            }
        }

        /// <summary>
        /// True when any binding expression, including multi and priority bindings, is set on the
        /// property.
        /// </summary>
        private static bool HasBinding(DependencyObject target, DependencyProperty property)
        {
            return BindingOperations.GetBindingExpressionBase(target, property) != null;
        }
    }
}

/*
 * Keeps interface appearance in an INI file and pushes it into WPF. Load starts from defaults with
 * the light palette and accepts each stored key only if it is valid, so a damaged file falls back
 * to defaults key by key; Save refuses any invalid colour. Apply records the settings in static
 * state, puts a frozen brush per colour into the application resources and restyles the open
 * windows through ApplyToWindow. Windows opened later can call ApplyToWindow themselves, because
 * it reads only the static state and the resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NorvaFen.Infrastructure
{
    /// <summary>Colours, font and density of the interface; each colour becomes the "&lt;Name&gt;Brush" resource.</summary>
    public sealed class AppearanceSettings
    {
        /// <summary>
        /// The names are paired with LightPalette by position in Preset, so both arrays must stay
        /// the same length and order; each holds 29 entries, and a name added without a palette
        /// entry makes Preset throw IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] ColorNames =
        {
            "Bg", "Panel", "SubtlePanel", "Field", "ReadOnly", "Secondary", "Text", "Muted", "Border", "GridLine", "GridAlt",
            "Sidebar", "SidebarPanel", "SidebarHover", "SidebarText", "MenuText", "SidebarMuted", "Accent", "AccentText",
            "Selection", "SelectionText", "Error", "ErrorText", "Success", "SuccessText", "Warning", "WarningText", "Info", "InfoText"
        };

        private static readonly string[] LightPalette =
        {
            "#F4F6F8", "#FFFFFF", "#EEF1F4", "#FFFFFF", "#F0F0F0", "#E3E7EB", "#1F2933", "#6B7785", "#CBD2D9", "#E4E7EB", "#F7F9FA",
            "#1F2933", "#2B3946", "#3A4B5C", "#F5F7FA", "#F5F7FA", "#9AA5B1", "#2F6FED", "#FFFFFF",
            "#CFE0FF", "#1F2933", "#FDE2E1", "#9B1C1C", "#DEF7EC", "#03543F", "#FDF6B2", "#723B13", "#E1EFFE", "#1E429F"
        };

        public string Theme { get; set; } = "Light";
        public string Accent { get; set; } = "Blue";
        public double FontSize { get; set; } = 13;
        public string ButtonSize { get; set; } = "Normal";
        public bool BoldFont { get; set; }
        /// <summary>
        /// Each instance gets its own fresh dictionary, so editing one settings object never
        /// touches another.
        /// </summary>
        public Dictionary<string, string> Colors { get; set; } = Preset();

        public static Dictionary<string, string> Preset()
        {
            // The ordinal comparer makes keys case-sensitive, so "bg" and "Bg" are different
            // entries.
            var colors = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < ColorNames.Length; i++) colors[ColorNames[i]] = LightPalette[i];
            return colors;
        }
    }

    public sealed class AppearanceSettingsService
    {
        private readonly string _path;

        public AppearanceSettingsService(string path = null) { _path = path ?? AppPaths.AppearanceSettingsPath; }

        /// <summary>True when the saved theme is the modern one; read at start by the windows that style themselves.</summary>
        public static bool IsModernInterfaceActive { get; private set; }

        /// <summary>
        /// Static state is shared by every service instance and read by ApplyToWindow; until the
        /// first Apply it holds the defaults of 13 point and normal weight.
        /// </summary>
        private static AppearanceSettings _applied = new AppearanceSettings();

        public AppearanceSettings Load()
        {
            var values = IniSettingsFile.Read(_path);
            var settings = new AppearanceSettings
            {
                Theme = values.Get("Theme", "Light"),
                Accent = values.Get("Accent", "Blue"),
                ButtonSize = values.Get("ButtonSize", "Normal"),
                BoldFont = values.GetBool("BoldFont", false)
            };
            // An unparsable or out-of-range value keeps 13: "14.5" gives 14.5, while "30" is
            // ignored, and "14,5" also fails because the invariant culture uses a dot and Float
            // allows no thousands separator.
            if (double.TryParse(values.Get("FontSize"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size) && size >= 9 && size <= 24)
                settings.FontSize = size;
            // Only the known names are read, so unknown Color.* keys are ignored, and an invalid
            // value keeps the preset colour for that name.
            foreach (string name in AppearanceSettings.ColorNames)
            {
                string value = values.Get("Color." + name);
                if (IsColor(value)) settings.Colors[name] = value;
            }
            return settings;
        }

        public void Save(AppearanceSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Every colour is checked before anything is written, so one bad colour leaves the
            // file untouched.
            foreach (var color in settings.Colors)
                if (!IsColor(color.Value)) throw new InvalidOperationException(LocalizationService.T("Некоректний колір") + ": " + color.Key);
            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Theme", settings.Theme),
                new KeyValuePair<string, string>("Accent", settings.Accent),
                new KeyValuePair<string, string>("FontSize", settings.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("ButtonSize", settings.ButtonSize),
                new KeyValuePair<string, string>("BoldFont", settings.BoldFont.ToString())
            };
            values.AddRange(settings.Colors.Select(x => new KeyValuePair<string, string>("Color." + x.Key, x.Value)));
            IniSettingsFile.Write(_path, values);
        }

        public static bool IsColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // ConvertFromString accepts hex forms and named colours after trimming; only
            // FormatException is caught, so any other exception type propagates.
            try { ColorConverter.ConvertFromString(value.Trim()); return true; }
            catch (FormatException) { return false; }
        }

        /// <summary>Puts every colour into the application resources as a frozen brush.</summary>
        public void Apply(AppearanceSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // These are set before the Application.Current check, so they take effect even when no
            // WPF application is running.
            _applied = settings;
            IsModernInterfaceActive = string.Equals(settings.Theme, "Modern", StringComparison.OrdinalIgnoreCase);
            if (Application.Current == null) return;
            foreach (var color in settings.Colors)
            {
                // An invalid entry is skipped, leaving any earlier brush under that key in place.
                if (!IsColor(color.Value)) continue;
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color.Value.Trim()));
                brush.Freeze();
                // Each colour name gets a Brush suffix, e.g. Accent is stored under AccentBrush.
                Application.Current.Resources[color.Key + "Brush"] = brush;
            }
            // Only windows open at this moment are restyled.
            foreach (Window window in Application.Current.Windows) ApplyToWindow(window);
        }

        public static void ApplyToWindow(Window window)
        {
            if (window == null) return;
            window.FontSize = _applied.FontSize;
            // Bold is rendered as SemiBold, not Bold.
            window.FontWeight = _applied.BoldFont ? FontWeights.SemiBold : FontWeights.Normal;
            // If no BgBrush resource exists, the window keeps its current background.
            if (Application.Current != null && Application.Current.Resources["BgBrush"] is Brush background)
                window.Background = background;
        }
    }
}

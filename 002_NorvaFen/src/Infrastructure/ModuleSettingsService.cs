/*
 * Keeps the on/off state of the optional modules in an INI file and gives the running program one
 * cached copy of it. ModuleSettingsService reads every key listed in Definitions, passing false as
 * the GetBool fallback, and writes one entry back per definition. ModuleRuntime loads that set
 * lazily on first access under a lock and keeps it for the life of the process. Save does not
 * touch that cached copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class ModuleDefinition
    {
        public ModuleDefinition(string key, string title, string description)
        {
            Key = key;
            Title = title;
            Description = description;
        }

        public string Key { get; }
        public string Title { get; }
        public string Description { get; }
        public override string ToString() => Title;
    }

    /// <summary>The optional modules; all start switched off (the light mode).</summary>
    public sealed class ModuleSettingsService
    {
        /// <summary>
        /// This list drives both Load and Save. Only these keys are read from the file, and Save
        /// passes only these keys. A module without an entry here is neither loaded nor saved.
        /// </summary>
        public static readonly IReadOnlyList<ModuleDefinition> Definitions = new[]
        {
            new ModuleDefinition("purchase-orders", "Замовлення постачальникам", "Чернетки, відправлення та приймання замовлень."),
            new ModuleDefinition("auto-replenishment", "Автопоповнення", "Правила мінімуму, максимуму та точки замовлення."),
            new ModuleDefinition("multi-location-transfers", "Переміщення між складами", "Відправлення та приймання переміщень."),
            new ModuleDefinition("promotions-loyalty", "Акції та бонуси", "Знижки, групи клієнтів і бонусні рахунки."),
            new ModuleDefinition("labels-printing", "Цінники та етикетки", "Шаблони та друк етикеток."),
            new ModuleDefinition("batch-expiry", "Партії та терміни придатності", "Облік партій і контроль термінів."),
            new ModuleDefinition("advanced-analytics", "Розширена аналітика", "Звіти за періодами, категоріями та товарами."),
            new ModuleDefinition("director-network", "Кабінет директора", "Зведення по магазинах і зарплата."),
            new ModuleDefinition("native-prro", "Власний ПРРО", "Фіскалізація через ДПС без стороннього сервісу.")
        };

        private readonly string _path;

        /// <summary>
        /// A null path falls back to AppPaths.ModuleSettingsPath. Any other file can be passed in
        /// instead.
        /// </summary>
        public ModuleSettingsService(string path = null) { _path = path ?? AppPaths.ModuleSettingsPath; }

        public ModuleSettings Load()
        {
            var values = IniSettingsFile.Read(_path);
            var settings = new ModuleSettings();
            foreach (ModuleDefinition definition in Definitions)
                settings.SetEnabled(definition.Key, values.GetBool(definition.Key, false));
            return settings;
        }

        public void Save(ModuleSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // bool.ToString() writes True or False, and Load reads these values back through
            // GetBool.
            IniSettingsFile.Write(_path, Definitions.Select(x => new KeyValuePair<string, string>(x.Key, settings.IsEnabled(x.Key).ToString())));
        }
    }

    /// <summary>The module set of the running session, read once; a saved change applies from the next start.</summary>
    public static class ModuleRuntime
    {
        private static readonly object Gate = new object();
        private static ModuleSettings _current;

        public static ModuleSettings Current
        {
            get
            {
                // The lock makes the first load happen once, even when several threads ask at the
                // same time. Later calls return the same instance, so a SetEnabled on it changes
                // what every caller sees.
                lock (Gate) return _current ?? (_current = new ModuleSettingsService().Load());
            }
        }

        public static bool IsEnabled(string key) => Current.IsEnabled(key);

        public static void ResetForTests()
        {
            // After clearing, the next read of Current loads the file again.
            lock (Gate) _current = null;
        }
    }
}

/*
 * Supplies the help texts of two optional modules as plain objects. GetTopics builds the topics
 * anew on every call, each a title with titled sections of bullet points, and Text turns a topic
 * into the string the help window shows. Topics maps a module key to a topic Id, and Find looks a
 * topic up by that Id, so the Ids in the dictionary and in GetTopics must match for a module key
 * to reach its guide.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    public sealed class HelpSection
    {
        public string Title { get; set; }
        /// <summary>
        /// Created empty so that initializers of the form Items = { ... } can add to it and Text
        /// never meets a null list.
        /// </summary>
        public List<string> Items { get; set; } = new List<string>();
    }

    public sealed class HelpTopic
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Created empty for the same reason: Sections = { ... } in GetTopics adds to this list
        /// rather than replacing it.
        /// </summary>
        public List<HelpSection> Sections { get; set; } = new List<HelpSection>();
        /// <summary>The topic as the help window shows it: title, then each section with its points.</summary>
        public string Text => Title + Environment.NewLine + string.Concat(Sections.Select(s => Environment.NewLine + s.Title + Environment.NewLine + string.Concat(s.Items.Select(i => "• " + i + Environment.NewLine))));
    }

    /// <summary>The guides of the optional modules, and which module key opens which guide.</summary>
    public static class ModuleHelpContent
    {
        /// <summary>
        /// Keys are module keys, values are Ids of topics built in GetTopics; looking up a key not
        /// listed throws, while TryGetValue reports it missing.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Topics = new Dictionary<string, string>
        {
            { "batch-expiry", "module-batch-expiry" },
            { "e-excise", "module-e-excise" }
        };

        /// <summary>
        /// Each call builds new objects, so a caller may change the returned topics without
        /// affecting later calls.
        /// </summary>
        public static List<HelpTopic> GetTopics()
        {
            return new List<HelpTopic>
            {
                new HelpTopic { Id = "module-batch-expiry", Title = "Партії та терміни придатності", Sections =
                {
                    new HelpSection { Title = "Облік партій", Items = { "Кожна проведена закупівля створює партію з кількістю та собівартістю рядка; термін придатності вноситься після фізичної перевірки.",
                        "Партію можна виправити (номер, термін, кількість) лише з причиною; кожна зміна лишається в історії партії.",
                        "Залишок поза партіями показано окремим рядком «без партії» — він не вважається партією з відомим терміном." } },
                    new HelpSection { Title = "Звірка", Items = { "Звірка підтверджує, що партії товару на складі збігаються з обліковим залишком.",
                        "Будь-який пізніший рух товару (продаж, повернення, списання, переміщення) робить звірку застарілою — її треба повторити.",
                        "Без звірки партії не можна обрати для переміщення чи списання." } },
                    new HelpSection { Title = "FEFO, переміщення та списання", Items = { "З увімкненим контролем продаж списує спершу партію з найближчим придатним терміном.",
                        "Переміщення і списання явно називають партії; їхні термін і собівартість беруться з партії, а не з форми.",
                        "Скасування списання повертає кількість саме в ті партії, з яких її взято." } }
                } },
                new HelpTopic { Id = "module-e-excise", Title = "Електронні акцизні документи", Sections =
                {
                    new HelpSection { Title = "Підключення", Items = { "У налаштуваннях модуля вкажіть адресу сервісу та токен доступу; перевірка з'єднання показує версію сервісу.",
                        "Синхронізація завантажує довідники суб'єкта господарювання й прив'язує їх до складів магазину." } },
                    new HelpSection { Title = "Документи", Items = { "Список АЕД читається з сервісу за обраним суб'єктом; документ відкривається для перегляду вмісту та статусів.",
                        "Перевірка документа показує помилки валідації до підписання." } },
                    new HelpSection { Title = "Марки та підписання", Items = { "Пошук марки чи УГІ показує її стан у сервісі.",
                        "Перед підписанням програма показує огляд документа та учасників; підпис накладає користувач із відповідним правом." } }
                } }
            };
        }
    }

    /// <summary>The help topics the help window can show.</summary>
    public sealed class HelpContentService
    {
        /// <summary>
        /// Passes the module topics through unchanged, so the help window shows exactly the topics
        /// GetTopics builds.
        /// </summary>
        public List<HelpTopic> GetTopics() => ModuleHelpContent.GetTopics();

        /// <summary>
        /// Searches a newly built list for an exact, case-sensitive Id match; an unknown or null Id
        /// gives null.
        /// </summary>
        public HelpTopic Find(string id) => GetTopics().FirstOrDefault(x => x.Id == id);
    }
}

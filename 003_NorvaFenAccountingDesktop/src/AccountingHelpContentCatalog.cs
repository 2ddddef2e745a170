/*
 * Describes help topics made of sections, with steps, bullets, tips and warnings. Each topic can
 * be matched against a query by a case-insensitive substring search over all of its text.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingHelpSection
    {
        public string Heading { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Steps and Bullets are created in the constructor and cannot be reassigned from outside;
        /// callers fill them through the list.
        /// </summary>
        public IList<string> Steps { get; private set; }
        public IList<string> Bullets { get; private set; }
        public string Tip { get; set; }
        public string Warning { get; set; }

        public AccountingHelpSection()
        {
            Steps = new List<string>();
            Bullets = new List<string>();
        }
    }

    public sealed class AccountingHelpTopic
    {
        public string Key { get; set; }
        public string Group { get; set; }
        public string Title { get; set; }
        public string Intro { get; set; }
        public IList<AccountingHelpSection> Sections { get; private set; }
        public string ScreenKey { get; set; }

        public AccountingHelpTopic()
        {
            Sections = new List<AccountingHelpSection>();
        }

        public string DisplayTitle
        {
            // Plain string concatenation treats a null Group or Title as empty. A topic without a
            // Group shows as " · Title".
            get { return Group + " · " + Title; }
        }

        public bool Matches(string query)
        {
            // The query is trimmed first, and a null, empty or whitespace-only query matches every
            // topic. For example, " vat " searches for "vat" and finds "VAT return".
            var needle = (query ?? string.Empty).Trim();
            if (needle.Length == 0)
                return true;
            // The search text is rebuilt on each call, so edits to sections show up in the next
            // search.
            return SearchText().IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string SearchText()
        {
            var text = new System.Text.StringBuilder();
            // Null fields append nothing. Each field is followed by one space, so a query with an
            // inner space can match across two adjacent fields, such as the end of Title and the
            // start of Intro.
            text.Append(Group).Append(' ').Append(Title).Append(' ').Append(Intro).Append(' ');
            foreach (var section in Sections)
            {
                text.Append(section.Heading).Append(' ')
                    .Append(section.Text).Append(' ')
                    .Append(section.Tip).Append(' ')
                    .Append(section.Warning).Append(' ');
                foreach (var step in section.Steps) text.Append(step).Append(' ');
                foreach (var bullet in section.Bullets) text.Append(bullet).Append(' ');
            }
            return text.ToString();
        }
    }
}

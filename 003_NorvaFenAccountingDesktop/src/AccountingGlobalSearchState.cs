/*
 * Holds the search panel's query, open flag, selected index and result list, with the list
 * starting empty.
 */
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Тонкий стан панелі пошуку.
    /// </summary>
    public sealed class AccountingGlobalSearchState
    {
        public string Query { get; set; }
        public bool IsOpen { get; set; }
        public int SelectedIndex { get; set; }
        public List<AccountingSearchResult> Results { get; set; }

        public AccountingGlobalSearchState()
        {
            // Results starts empty, so readers see an empty list rather than null.
            Results = new List<AccountingSearchResult>();
        }
    }
}

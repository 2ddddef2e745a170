/*
 * Validates and normalizes month-end inputs, namely requirement kinds, periods, codes and SHA-256
 * hex strings, throwing InvalidOperationException on bad input. It also defines the draft shapes
 * for checklist templates and their tasks.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class MonthEndRequirementKinds
    {
        public const string Confirmation="Confirmation";
        public const string EvidenceReference="EvidenceReference";
        /// <summary>
        /// Null becomes empty and the value is trimmed, so " Confirmation " passes, but
        /// "confirmation" fails because the match is case-sensitive.
        /// </summary>
        public static string Demand(string x){ var k=(x??"").Trim(); if(k!=Confirmation && k!=EvidenceReference) throw new InvalidOperationException("Month-end requirement kind is invalid."); return k; }
    }
    public static class MonthEndControlPolicy
    {
        /// <summary>
        /// Accepts years 2000 to 2200 inclusive and months 1 to 12; it returns nothing and only
        /// throws.
        /// </summary>
        public static void DemandPeriod(int year,int month){ if(year<2000 || year>2200 || month<1 || month>12) throw new InvalidOperationException("Month-end period is invalid."); }
        public static string DemandCode(string x){ var v=(x??"").Trim(); if(v.Length==0 || v.Length>64) throw new InvalidOperationException("Month-end code is required and <=64 chars."); return v; }
        /// <summary>
        /// Lowercases before checking, so uppercase hex is accepted and returned in lowercase; the
        /// length is checked before the digits.
        /// </summary>
        public static string DemandSha(string x){ var v=(x??"").Trim().ToLowerInvariant(); if(v.Length!=64) throw new InvalidOperationException("SHA-256 must contain 64 hex chars."); foreach(var c in v) if(!Uri.IsHexDigit(c)) throw new InvalidOperationException("SHA-256 must be hexadecimal."); return v; }
    }
    public sealed class MonthEndChecklistTemplateDraft { public long OrganizationId{get;set;} public string Code{get;set;} public string Name{get;set;} }
    public sealed class MonthEndChecklistTaskDraft { public string TaskCode{get;set;} public string Title{get;set;} public string RequirementKind{get;set;} public string Severity{get;set;} public int SortOrder{get;set;} public bool Required{get;set;} public string Instructions{get;set;} }
}

/*
 * Intercompany health items with severity totals: Blockers and Warnings each sum the Count of
 * items whose Severity matches exactly, and items of any other severity are ignored.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core;
public sealed class IntercompanyHealthItem{public string Code{get;set;}public string Severity{get;set;}public string Message{get;set;}public long Count{get;set;}}
public sealed class IntercompanyHealthReport{public List<IntercompanyHealthItem> Items{get;}=new();public long Blockers{get{long n=0;foreach(var i in Items)if(i.Severity=="Blocker")n+=i.Count;return n;}}public long Warnings{get{long n=0;foreach(var i in Items)if(i.Severity=="Warning")n+=i.Count;return n;}}}

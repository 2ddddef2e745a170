/*
 * Collects cash health issues and tells whether any blocking issue is actually present.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class CashHealthIssue{public string Code{get;set;} public string Severity{get;set;} public long Count{get;set;} public string Message{get;set;}}
/// <summary>
/// An issue blocks only when its Severity is exactly "Blocker" and its Count is above zero, so an
/// empty list or zero-count blockers give false.
/// </summary>
public sealed class CashHealthReport{public List<CashHealthIssue> Issues{get;}=new List<CashHealthIssue>(); public bool HasBlockers{get{foreach(var x in Issues)if(x.Severity=="Blocker"&&x.Count>0)return true;return false;}}}}

/*
 * Collects consistency issues; the report is healthy unless a non-null issue has Severity exactly
 * Blocker and a Count above zero.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core;
public sealed class IntegratedConsistencyIssue{public string Code{get;set;}public string Severity{get;set;}public string Message{get;set;}public long Count{get;set;}}
public sealed class IntegratedConsistencyReport{public List<IntegratedConsistencyIssue> Issues{get;set;}=new();public bool Healthy{get{foreach(var v in Issues)if(v!=null&&v.Severity=="Blocker"&&v.Count>0)return false;return true;}}}

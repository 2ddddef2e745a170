/*
 * Inventory health items and report; HasBlockers is true only for a failed item with Severity
 * Blocker, so passed blockers and failed warnings do not count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorvaFen.Accounting.Core;
public sealed class InventoryHealthItem{public string Code{get;set;}public string Severity{get;set;}public string Message{get;set;}public long Count{get;set;}public bool Passed{get;set;}}
public sealed class InventoryHealthReport{public long OrganizationId{get;set;}public DateTime AsOfLocal{get;set;}public List<InventoryHealthItem>Items{get;set;}=new();public bool HasBlockers=>Items.Any(i=>!i.Passed&&i.Severity=="Blocker");}

/*
 * Stores receipt templates as one JSON file per id under a data directory and keeps superseded or
 * archived versions in a sibling history folder. Save writes through a temporary file, and
 * File.Replace moves the previous version into history, while Archive moves the current file there
 * outright. History file names start with the id and a fixed-width UTC timestamp, so ordinal
 * descending order lists the newest first. List, Load and LoadHistory reject oversized files or
 * files whose stored Id differs from the requested one. Resolve falls back to the built-in preset
 * whenever loading fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
 public sealed class ReceiptTemplateLibrary
 {
  /// <summary>
  /// _historyTicks is static, so every instance in the process shares one monotonic clock for
  /// history file names.
  /// </summary>
  readonly string _root,_history; static long _historyTicks;
  public ReceiptTemplateLibrary(string dataRoot=null){string data=Path.GetFullPath(dataRoot??AppPaths.DataDirectory);_root=Path.Combine(data,"ReceiptTemplates");_history=Path.Combine(data,"ReceiptTemplateHistory");}
  /// <summary>
  /// Also used only for its check, in History and LoadHistory, so a bad id fails before any path is
  /// built.
  /// </summary>
  string PathFor(string id){ if(!ReceiptTemplateSchema.IsId(id))throw new InvalidDataException("Некоректний шаблон товарного чека.");return Path.Combine(_root,id+".json");}
  public System.Collections.Generic.IReadOnlyList<ReceiptTemplateEntry> List(bool includeArchive=false)
  {
   var result=new System.Collections.Generic.List<ReceiptTemplateEntry>();
   // Reads at most 1000 files; a file that fails to load is still listed, flagged Invalid and
   // named by its id.
   if(Directory.Exists(_root))foreach(var path in Directory.EnumerateFiles(_root,"*.json").Take(1000)){string id=Path.GetFileNameWithoutExtension(path);if(!ReceiptTemplateSchema.IsId(id))continue;try{var t=Load(id);result.Add(new ReceiptTemplateEntry{Id=id,Name=t.Name});}catch{result.Add(new ReceiptTemplateEntry{Id=id,Name=id,Invalid=true});}}
   // Archived ids are recovered from names shaped as a 32-character id, a dash, then the rest;
   // only ids with no current file are shown, using their newest history entry.
   if(includeArchive&&Directory.Exists(_history))foreach(var id in Directory.EnumerateFiles(_history,"*.json").Take(5000).Select(Path.GetFileName).Where(n=>n.Length>33&&n[32]=='-').Select(n=>n.Substring(0,32)).Distinct().Where(IsAbsent))
    try{var t=LoadHistory(id,History(id).First());result.Add(new ReceiptTemplateEntry{Id=id,Name=t.Name+" · "+LocalizationService.T("Архів"),Archived=true});}catch{result.Add(new ReceiptTemplateEntry{Id=id,Name=id,Invalid=true,Archived=true});}
   return result.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
  }
  bool IsAbsent(string id){return ReceiptTemplateSchema.IsId(id)&&!File.Exists(PathFor(id));}
  /// <summary>
  /// Files over 128 KiB are refused before reading, and the embedded Id must equal the file name.
  /// </summary>
  public ReceiptTemplate Load(string id){ string path=PathFor(id); if(new FileInfo(path).Length>131072)throw new InvalidDataException("Некоректний шаблон товарного чека."); var t=ReceiptTemplateSchema.Parse(File.ReadAllText(path,Encoding.UTF8)); if(t.Id!=id)throw new InvalidDataException("Некоректний шаблон товарного чека."); return t;}
  public void Save(ReceiptTemplate template,User user)
  {
   DemandAdmin(user); string json=ReceiptTemplateSchema.Serialize(template);
   if(Encoding.UTF8.GetByteCount(json)>131072)throw new InvalidDataException("Некоректний шаблон товарного чека."); Directory.CreateDirectory(_root);Directory.CreateDirectory(_history);string path=PathFor(template.Id);
   // Identical content is a no-op, so re-saving does not add a history entry.
   if(File.Exists(path)&&File.ReadAllText(path,Encoding.UTF8)==json)return;
   string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   // File.Replace swaps the new file in and leaves the old one at a fresh history path; the
   // finally removes the temporary file if the replace or move did not consume it.
   try{File.WriteAllText(tmp,json,new UTF8Encoding(false)); if(File.Exists(path)) File.Replace(tmp,path,HistoryPath(template.Id)); else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}
  }
  public void Archive(string id,User user){ DemandAdmin(user); Directory.CreateDirectory(_history); File.Move(PathFor(id),HistoryPath(id)); }
  /// <summary>
  /// Returns a unique history path whose timestamp is strictly later than any previously issued
  /// one.
  /// </summary>
  string HistoryPath(string id)
  {
   long observed,next;
   // The compare-exchange loop retries on contention; two calls within the same tick get ticks T
   // and T+1, keeping ordinal order equal to issue order.
   do{observed=Interlocked.Read(ref _historyTicks);next=Math.Max(DateTime.UtcNow.Ticks,observed+1);}
   while(Interlocked.CompareExchange(ref _historyTicks,next,observed)!=observed);
   return Path.Combine(_history,id+"-"+new DateTime(next,DateTimeKind.Utc).ToString("yyyyMMddHHmmssfffffff")+"-"+Guid.NewGuid().ToString("N")+".json");
  }
  /// <summary>
  /// Capped at the 200 newest names.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<string> History(string id){PathFor(id);if(!Directory.Exists(_history))return Array.Empty<string>();return Directory.EnumerateFiles(_history,id+"-*.json").Select(Path.GetFileName).OrderByDescending(x=>x,StringComparer.Ordinal).Take(200).ToArray();}
  /// <summary>
  /// The name must be a bare file name present in History(id), so it cannot point outside the
  /// history folder or at older entries beyond the cap.
  /// </summary>
  public ReceiptTemplate LoadHistory(string id,string name){PathFor(id);if(name==null||name!=Path.GetFileName(name)||!History(id).Contains(name))throw new InvalidDataException("Некоректний шаблон товарного чека.");string path=Path.Combine(_history,name);if(new FileInfo(path).Length>131072)throw new InvalidDataException("Некоректний шаблон товарного чека.");var t=ReceiptTemplateSchema.Parse(File.ReadAllText(path,Encoding.UTF8));if(t.Id!=id)throw new InvalidDataException("Некоректний шаблон товарного чека.");return t;}
  /// <summary>
  /// A fresh id is assigned, so an import never overwrites an existing template.
  /// </summary>
  public ReceiptTemplate Import(string path,User user){ DemandAdmin(user); if(new FileInfo(path).Length>131072)throw new InvalidDataException("Некоректний шаблон товарного чека."); var t=ReceiptTemplateSchema.Parse(File.ReadAllText(path,Encoding.UTF8)); t.Id=Guid.NewGuid().ToString("N"); Save(t,user); return t;}
  public void Export(string id,string path,User user){ DemandAdmin(user); File.WriteAllText(path,ReceiptTemplateSchema.Serialize(Load(id)),new UTF8Encoding(false)); }
  public static void DemandAdmin(User user){ if(user==null||!user.IsSuperAdmin) throw new UnauthorizedAccessException("Редагувати шаблони може лише головний адміністратор."); }
  public ReceiptTemplate Resolve(string id,double width,out string warning)
  {
   warning=null;
   // The built-in id bypasses the library and is sized by width.
   if(id=="builtin-merchandise-v1")return ReceiptTemplateSchema.Preset(width);
   // Any load failure is logged and answered with the preset plus a localized warning, so printing
   // is not blocked.
   try{return Load(id);}catch(Exception ex){DiagnosticsService.WriteOperationalLog("receipt-template-fallback",ex);warning=LocalizationService.T("Шаблон недоступний. Використано вбудований товарний чек.");return ReceiptTemplateSchema.Preset(width);}
  }
 }
}

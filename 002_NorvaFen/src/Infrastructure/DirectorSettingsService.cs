/*
 * Stores one director query per user as a JSON file in the data directory, and every load and save
 * first passes DirectorAccess.Demand. Load returns a fresh DirectorQuery when the file is missing,
 * is larger than 1048576 bytes, or when any step throws. Otherwise it converts UTC range bounds to
 * local time, sets the as-of moment to now, and reapplies the period against today before
 * validating.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure{public sealed class DirectorSettingsService{private string PathFor(User actor){return Path.Combine(AppPaths.DataDirectory,"director-user-"+actor.Id+".json");}public DirectorQuery Load(User actor){DirectorAccess.Demand(actor);try{string path=PathFor(actor);if(!File.Exists(path)||new FileInfo(path).Length>1048576)return new DirectorQuery();var q=new JavaScriptSerializer().Deserialize<DirectorQuery>(File.ReadAllText(path,Encoding.UTF8))??new DirectorQuery();if(q.Range.FromLocal.Kind==DateTimeKind.Utc)q.Range.FromLocal=q.Range.FromLocal.ToLocalTime();if(q.Range.ToLocalExclusive.Kind==DateTimeKind.Utc)q.Range.ToLocalExclusive=q.Range.ToLocalExclusive.ToLocalTime();q.Range.AsOfLocal=DateTime.Now;AnalyticsCalculator.ApplyPeriod(q.Range,DateTime.Today);q.Validate();return q;}catch{return new DirectorQuery();}}
/// <summary>
/// Validation runs before any file is touched. The JSON goes to a uniquely named temporary file,
/// which then replaces or becomes the target file, so a failed write leaves the previous file
/// intact. The finally block deletes the temporary file if it still exists.
/// </summary>
public void Save(User actor,DirectorQuery query){DirectorAccess.Demand(actor);query.Validate();string path=PathFor(actor);string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(query),new UTF8Encoding(false));if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}}}}

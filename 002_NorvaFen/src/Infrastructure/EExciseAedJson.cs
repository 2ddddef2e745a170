/*
 * Turns deserialized JSON, held as dictionaries with string keys and object values, into typed
 * document models, and builds a query string from a document filter. The helpers Value, Object,
 * Text, Int, Bool, Guid, Date and Array each read one key and throw "XTRACE_AED_RESPONSE_INVALID"
 * when the type is wrong, so one malformed field aborts the whole conversion and no partial model
 * is produced. Summary, Details and Validation map the top-level shapes, and Details passes the
 * content sections to ContentDetails. ContentDetails and Validation each create their own element
 * budget of 10000, shared by all the nested arrays and maps in that call, and they cap text at
 * 4096 characters using separate limit codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure{internal static class EExciseAedJson{
/// <summary>
/// Null passes through. Text over 4096 characters raises the content-limit code rather than the
/// malformed-field code.
/// </summary>
private static string ContentText(Dictionary<string,object>source,string key){string value=Text(source,key);if(value?.Length>4096)throw new InvalidOperationException("XTRACE_AED_CONTENT_LIMIT");return value;}
/// <summary>
/// A null allowed by nullable passes, because null &lt; 0 is false, and zero is accepted. When
/// nullable is false, Int already throws on null, so the .Value at call sites never sees null.
/// </summary>
private static int? NonnegativeInteger(Dictionary<string,object>source,string key,bool nullable){int? value=Int(source,key,nullable);if(value<0)throw Invalid();return value;}
/// <summary>
/// Only boxed int, long, double or decimal values are accepted, so a numeric string such as "1.5"
/// throws. After invariant conversion, NaN, infinities and negative numbers are rejected, while
/// zero passes.
/// </summary>
private static double? ContentNumber(Dictionary<string,object>source,string key){object value=Value(source,key);if(value==null)return null;if(!(value is int||value is long||value is double||value is decimal))throw Invalid();double number=Convert.ToDouble(value,CultureInfo.InvariantCulture);if(double.IsNaN(number)||double.IsInfinity(number)||number<0)throw Invalid();return number;}
/// <summary>
/// Unlike Array, which gives an empty list for a missing key, this returns null so that absent
/// sections stay null in the model. A present array charges its element count to the budget before
/// any element is mapped.
/// </summary>
private static List<Dictionary<string,object>>ContentArray(Dictionary<string,object>source,string key,ContentBudget budget){if(Value(source,key)==null)return null;var result=Array(source,key);budget.Consume(result.Count);return result;}
/// <summary>
/// Each details object (alcohol, tobacco, liquid) sets its Provided flag when present, and its
/// fields are read only in that case. A present details value that is not an object throws through
/// Object, and a missing field inside it stays null. Product fields are not charged to the budget.
/// </summary>
private static EExciseDocumentProduct Product(Dictionary<string,object>source)=>new EExciseDocumentProduct{Name=ContentText(source,"productName"),Barcode=ContentText(source,"barcode"),UktzedCode=ContentText(source,"uktzedCode"),UktzedDescription=ContentText(source,"uktzedDescription"),BatchSerial=ContentText(source,"batchSerial"),ObjectOrCountryCode=ContentText(source,"objectOrCountryCode"),TaxRegime=ContentText(source,"taxRegime"),AlcoholProvided=Value(source,"alcoholDetails")!=null,AlcoholVolume=Value(source,"alcoholDetails")==null?null:ContentNumber(Object(Value(source,"alcoholDetails")),"volume"),AlcoholAbv=Value(source,"alcoholDetails")==null?null:ContentNumber(Object(Value(source,"alcoholDetails")),"abv"),TobaccoProvided=Value(source,"tobaccoDetails")!=null,ItemBoxQuantity=Value(source,"tobaccoDetails")==null?null:NonnegativeInteger(Object(Value(source,"tobaccoDetails")),"itemBoxQuantity",true),TobaccoWeight=Value(source,"tobaccoDetails")==null?null:ContentNumber(Object(Value(source,"tobaccoDetails")),"productWeight"),TobaccoMaxRetailPrice=Value(source,"tobaccoDetails")==null?null:ContentNumber(Object(Value(source,"tobaccoDetails")),"maxRetailPrice"),LiquidProvided=Value(source,"liquidDetails")!=null,CartridgeVolume=Value(source,"liquidDetails")==null?null:ContentNumber(Object(Value(source,"liquidDetails")),"cartridgeVolume"),NicotineContent=Value(source,"liquidDetails")==null?null:ContentNumber(Object(Value(source,"liquidDetails")),"nicotineContent"),NicotineUnitId=Value(source,"liquidDetails")==null?null:NonnegativeInteger(Object(Value(source,"liquidDetails")),"nicotineContentUnitId",true),LiquidMaxRetailPrice=Value(source,"liquidDetails")==null?null:ContentNumber(Object(Value(source,"liquidDetails")),"maxRetailPrice")};
/// <summary>
/// The three top-level arrays are charged first, in their listed order, and missing ones charge
/// nothing. Mapping then runs in order: each stamp's serialNumber map charges its entry count, then
/// each group charges its productDescriptions. For example, 3 stamps and 2 groups charge 5, and two
/// groups of 4 products each bring the total to 13. Serial entries need string values, and keys and
/// values of at most 4096 characters, otherwise the malformed-field code is raised. Every amount
/// and formTypeId is required.
/// </summary>
public static EExciseDocumentContent ContentDetails(Dictionary<string,object>body){var budget=new ContentBudget();var direct=ContentArray(body,"exciseStamps",budget);var groups=ContentArray(body,"ugis",budget);var barcodes=ContentArray(body,"barcodes",budget);return new EExciseDocumentContent{DirectStamps=direct?.Select(row=>{IReadOnlyList<EExciseDocumentSerial>serials=null;if(Value(row,"serialNumber")!=null){var map=Object(Value(row,"serialNumber"));budget.Consume(map.Count);serials=map.Select(pair=>{if(!(pair.Value is string)||pair.Key.Length>4096||((string)pair.Value).Length>4096)throw Invalid();return new EExciseDocumentSerial{Key=pair.Key,Value=(string)pair.Value};}).ToList();}return new EExciseDocumentStampRow{Product=Value(row,"productDescription")==null?null:Product(Object(Value(row,"productDescription"))),Amount=NonnegativeInteger(row,"amount",false).Value,FormTypeId=NonnegativeInteger(row,"formTypeId",false).Value,Serials=serials};}).ToList(),Groups=groups?.Select(row=>{var products=ContentArray(row,"productDescriptions",budget);return new EExciseDocumentGroup{Code=ContentText(row,"ugiCode"),Id=Guid(row,"ugiId",true),Products=products?.Select(product=>new EExciseDocumentGroupProduct{Product=Product(product),Amount=NonnegativeInteger(product,"amount",false).Value,FormTypeId=NonnegativeInteger(product,"formTypeId",false).Value}).ToList()};}).ToList(),Barcodes=barcodes?.Select(row=>new EExciseDocumentBarcodeRow{Barcode=ContentText(row,"barcode"),Amount=NonnegativeInteger(row,"amount",false).Value}).ToList()};}
/// <summary>
/// Counts elements, not bytes. Reaching exactly zero is allowed: with 10000 remaining,
/// Consume(10000) succeeds and any later Consume(1) throws. Consume(0) never throws.
/// </summary>
private sealed class ContentBudget{private int _remaining=10000;public void Consume(int count){if(count>_remaining)throw new InvalidOperationException("XTRACE_AED_CONTENT_LIMIT");_remaining-=count;}}
private static InvalidOperationException Invalid(){return new InvalidOperationException("XTRACE_AED_RESPONSE_INVALID");}
/// <summary>
/// A missing key and an explicit JSON null both come back as null, so every helper treats them the
/// same way.
/// </summary>
private static object Value(Dictionary<string,object> source,string key){object value;return source.TryGetValue(key,out value)?value:null;}
/// <summary>
/// Anything that is not a dictionary, null included, is rejected.
/// </summary>
public static Dictionary<string,object> Object(object value){return value as Dictionary<string,object>??throw Invalid();}
/// <summary>
/// Null passes. Numbers and booleans are not turned into text, so they throw.
/// </summary>
public static string Text(Dictionary<string,object> source,string key){object value=Value(source,key);if(value==null||value is string)return (string)value;throw Invalid();}
/// <summary>
/// Only a boxed int is accepted, so a long or a decimal throws. A null throws unless nullable is
/// true.
/// </summary>
public static int? Int(Dictionary<string,object> source,string key,bool nullable){object value=Value(source,key);if(value==null&&nullable)return null;if(value is int)return(int)value;throw Invalid();}
/// <summary>
/// This has no nullable form, so a missing key throws.
/// </summary>
public static bool Bool(Dictionary<string,object> source,string key){object value=Value(source,key);if(value is bool)return(bool)value;throw Invalid();}
/// <summary>
/// Accepts any form that Guid.TryParse accepts and normalizes it to the lowercase hyphenated "D"
/// form, so "{6F9619FF-8B86-D011-B42D-00C04FC964FF}" becomes
/// "6f9619ff-8b86-d011-b42d-00c04fc964ff". Guid.Empty is rejected, and a null that is not allowed
/// fails TryParse and throws.
/// </summary>
public static string Guid(Dictionary<string,object> source,string key,bool nullable){string value=Text(source,key);if(value==null&&nullable)return null;System.Guid parsed;if(System.Guid.TryParse(value,out parsed)&&parsed!=System.Guid.Empty)return parsed.ToString("D").ToLowerInvariant();throw Invalid();}
/// <summary>
/// The anchored regex requires seconds, allows 1 to 7 fractional digits, and allows an optional "Z"
/// or ±hh:mm. The wall-clock part is parsed on its own, so the result keeps the raw text, the wall
/// time and, only when a zone is present, the UTC instant. With no zone, the UTC instant is null.
/// "-00:00" is rejected. A wall time of 12:00 with "+02:00" yields a UTC time of 10:00.
/// </summary>
public static EExciseDocumentTime Date(Dictionary<string,object> source,string key,bool nullable){string value=Text(source,key);if(value==null&&nullable)return null;if(value==null)throw Invalid();var match=Regex.Match(value,@"\A(?<wall>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?)(?<zone>Z|[+-]\d{2}:\d{2})?\z");DateTime wall;if(!match.Success||!DateTime.TryParseExact(match.Groups["wall"].Value,new[]{"yyyy-MM-dd'T'HH:mm:ss","yyyy-MM-dd'T'HH:mm:ss.FFFFFFF"},CultureInfo.InvariantCulture,DateTimeStyles.None,out wall))throw Invalid();var zone=match.Groups["zone"].Value;if(zone=="-00:00")throw Invalid();if(zone.Length==0)return new EExciseDocumentTime(value,wall,null);DateTimeOffset absolute;if(DateTimeOffset.TryParseExact(value,new[]{"yyyy-MM-dd'T'HH:mm:ss'Z'","yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'","yyyy-MM-dd'T'HH:mm:sszzz","yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"},CultureInfo.InvariantCulture,zone=="Z"?DateTimeStyles.AssumeUniversal:DateTimeStyles.None,out absolute))return new EExciseDocumentTime(value,wall,absolute.UtcDateTime);throw Invalid();}
/// <summary>
/// Null gives an empty list. Strings and dictionaries are also enumerable, so they are excluded
/// explicitly. Every element must be an object, so an array of scalars throws.
/// </summary>
public static List<Dictionary<string,object>> Array(Dictionary<string,object> source,string key){object value=Value(source,key);if(value==null)return new List<Dictionary<string,object>>();var enumerable=value as System.Collections.IEnumerable;if(!(value is System.Collections.IEnumerable)||value is string||value is System.Collections.IDictionary)throw Invalid();var result=new List<Dictionary<string,object>>();foreach(object item in enumerable)result.Add(Object(item));return result;}
/// <summary>
/// A null filter yields an empty string. The number is trimmed, and both bounds are converted to
/// UTC before they are compared.
/// </summary>
public static string FilterQuery(EExciseDocumentFilter filter){string number=filter?.Number?.Trim();int?type=filter?.TypeId;int?status=filter?.StatusId;DateTimeOffset?from=filter?.CreatedFrom?.ToUniversalTime();DateTimeOffset?to=filter?.CreatedTo?.ToUniversalTime();
// A number longer than 128 characters or containing control characters, a type or status of zero
// or less, or a from bound later than the to bound raises the filter-invalid code. An empty number
// is allowed but left out. Each part starts with "&". For example, Number " A1 " with TypeId 3
// gives "&aedNumber=A1&aedType=3". Bounds use the round-trip "O" format, with ":" and "+" escaped.
if((number!=null&&(number.Length>128||number.Any(Char.IsControl)))||type<=0||status<=0||(from.HasValue&&to.HasValue&&from.Value>to.Value))throw new InvalidOperationException("XTRACE_AED_FILTER_INVALID");string query="";if(!String.IsNullOrEmpty(number))query+="&aedNumber="+Uri.EscapeDataString(number);if(type.HasValue)query+="&aedType="+type.Value.ToString(CultureInfo.InvariantCulture);if(status.HasValue)query+="&aedStatus="+status.Value.ToString(CultureInfo.InvariantCulture);if(from.HasValue)query+="&createdAtFrom="+Uri.EscapeDataString(from.Value.ToString("O",CultureInfo.InvariantCulture));if(to.HasValue)query+="&createdAtTo="+Uri.EscapeDataString(to.Value.ToString("O",CultureInfo.InvariantCulture));return query;}
/// <summary>
/// id, aedTypeID, aedStatusId and createdAt are required. updatedAt and every name may be missing.
/// </summary>
public static EExciseDocumentSummary Summary(Dictionary<string,object>item){return new EExciseDocumentSummary{Id=Guid(item,"id",false),Number=Text(item,"aedNumber"),UserNumber=Text(item,"aedUserNumber"),TypeId=Int(item,"aedTypeID",false).Value,TypeName=Text(item,"aedType"),StatusId=Int(item,"aedStatusId",false).Value,StatusName=Text(item,"aedStatus"),CreatedAtTime=Date(item,"createdAt",false),UpdatedAtTime=Date(item,"updatedAt",true),SenderName=Text(item,"senderEconomicOperatorName"),RecipientName=Text(item,"recipientEconomicOperatorName"),CustodianName=Text(item,"custodianEconomicOperatorName")};}
/// <summary>
/// Produces "code · address · id". A missing code or address is replaced by a fixed Ukrainian
/// placeholder, but the id is required.
/// </summary>
private static string EoObject(Dictionary<string,object>body,string key){object value=Value(body,key);if(value==null)return null;var item=Object(value);return (Text(item,"code")??"Код не надано")+" · "+(Text(item,"address")??"Адресу не надано")+" · "+Guid(item,"id",false);}
/// <summary>
/// Always returns an entry carrying the participant and label. Id, time and approval stay unset
/// when the receipt is absent, and a present receipt requires id, createdAt and isApproved.
/// </summary>
private static EExciseDocumentReceipt Receipt(Dictionary<string,object>body,string key,string participant,string name){var result=new EExciseDocumentReceipt{Participant=participant,Name=name};object value=Value(body,key);if(value==null)return result;var item=Object(value);result.Id=Guid(item,"id",false);result.CreatedAtTime=Date(item,"createdAt",false);result.IsApproved=Bool(item,"isApproved");return result;}
/// <summary>
/// The stamp count is required and must not be negative, and it is checked before anything else.
/// The eight receipt slots always appear in this fixed order, whether present or not.
/// </summary>
public static EExciseDocumentDetails Details(Dictionary<string,object>body){int stampsCount=Int(body,"exciseStampsCount",false).Value;if(stampsCount<0)throw Invalid();return new EExciseDocumentDetails{Id=Guid(body,"id",false),Number=Text(body,"number"),UserNumber=Text(body,"aedUserNumber"),TypeId=Int(body,"documentTypeId",false).Value,TypeName=Text(body,"documentTypeName"),StatusId=Int(body,"documentStatusId",false).Value,DocumentIndex=Int(body,"documentIndex",true),CreatedAtTime=Date(body,"createdAt",false),SenderId=Guid(body,"senderEoId",false),SenderName=Text(body,"senderEoName"),SenderTaxId=Text(body,"senderEoTaxId"),RecipientId=Guid(body,"recipientEoId",false),RecipientName=Text(body,"recipientEoName"),RecipientTaxId=Text(body,"recipientEoTaxId"),CustodianId=Guid(body,"custodianEoId",true),CustodianName=Text(body,"custodianEoName"),CustodianTaxId=Text(body,"custodianEoTaxId"),SenderObject=EoObject(body,"senderEoObject"),RecipientObject=EoObject(body,"recipientEoObject"),CustodianObject=EoObject(body,"custodianEoObject"),SenderSignedAtTime=Date(body,"senderSignedAt",true),RecipientSignedAtTime=Date(body,"recipientSignedAt",true),CustodianSignedAtTime=Date(body,"custodianSignedAt",true),CustodianSignedDeclinedAtTime=Date(body,"custodianSignedDeclinedAt",true),DeclinedReason=Text(body,"declinedReason"),AedDeclinedReason=Text(body,"aedDeclinedReason"),StampsCount=stampsCount,Content=ContentDetails(body),Receipts=new[]{Receipt(body,"receipt1","Відправник","Квитанція №1"),Receipt(body,"receipt2","Відправник","Квитанція №2"),Receipt(body,"recipientReceipt1","Отримувач","Квитанція №1"),Receipt(body,"recipientReceipt2","Отримувач","Квитанція №2"),Receipt(body,"custodianReceipt1","Зберігач","Квитанція №1"),Receipt(body,"custodianReceipt2","Зберігач","Квитанція №2"),Receipt(body,"senderRejectedReceipt1","Відправник","Відхилення · №1"),Receipt(body,"custodianDeclinedReceipt1","Зберігач","Підтвердження відхилення · №1")}};}
/// <summary>
/// Uses the same arithmetic as ContentBudget with its own limit code. One instance is shared by all
/// four families in a Validation call.
/// </summary>
private sealed class ValidationBudget{private int _remaining=10000;public void Consume(int count){if(count>_remaining)throw new InvalidOperationException("XTRACE_AED_VALIDATION_LIMIT");_remaining-=count;}}
private static string ValidationText(Dictionary<string,object>item,string key){string value=Text(item,key);if(value?.Length>4096)throw new InvalidOperationException("XTRACE_AED_VALIDATION_LIMIT");return value;}
private static List<Dictionary<string,object>> ValidationArray(Dictionary<string,object>item,string key,ValidationBudget budget){if(Value(item,key)==null)return null;var result=Array(item,key);budget.Consume(result.Count);return result;}
/// <summary>
/// The four families charge the one budget in this order, so a very large early family can use it
/// up and make a later one throw. Only object errors are read as GUIDs.
/// </summary>
public static EExciseDocumentValidation Validation(Dictionary<string,object>source){var budget=new ValidationBudget();return new EExciseDocumentValidation{Number=ValidationText(source,"aedNumber"),CreatedAtTime=Date(source,"createdAt",false),TotalErrors=NonnegativeInteger(source,"totalErrors",false).Value,Families=new[]{ValidationFamily(source,"validationErrors","ЕМ / УГІ","serialNumber",false,budget),ValidationFamily(source,"barcodeValidationErrors","Штрихкоди","barcode",false,budget),ValidationFamily(source,"uktzedValidationErrors","УКТ ЗЕД","uktzed",false,budget),ValidationFamily(source,"objectValidationErrors","Об’єкти ЕО","objectId",true,budget)}};}
/// <summary>
/// A family's groups are charged first, then each group's items. errorCode and errorTypeId may be
/// negative, but totalCount may not. Amount is required only when valueKey is "barcode" and is null
/// otherwise, and a missing family key leaves Groups null.
/// </summary>
private static EExciseValidationFamily ValidationFamily(Dictionary<string,object>source,string key,string name,string valueKey,bool uuid,ValidationBudget budget){var groups=ValidationArray(source,key,budget);return new EExciseValidationFamily{Name=name,Groups=groups?.Select(group=>{var items=ValidationArray(group,"items",budget);return new EExciseValidationGroup{Family=name,ErrorCode=Int(group,"errorCode",false).Value,ErrorTypeId=Int(group,"errorTypeId",false).Value,ErrorType=ValidationText(group,"errorType"),TotalCount=NonnegativeInteger(group,"totalCount",false).Value,Items=items?.Select(item=>new EExciseValidationItem{Value=uuid?Guid(item,valueKey,false):ValidationText(item,valueKey),Amount=valueKey=="barcode"?NonnegativeInteger(item,"amount",false):(int?)null}).ToList()};}).ToList()};}
}}

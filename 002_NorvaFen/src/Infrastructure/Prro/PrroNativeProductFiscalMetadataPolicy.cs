/*
 * Validates native PRRO product fiscal metadata and returns a new, trimmed copy; Equivalent puts
 * both sides through the same normalization, so objects that differ only in surrounding whitespace
 * or tax-letter case compare equal. Every text field passes through RequiredText, which trims,
 * applies a per-field length cap and rejects control characters other than tab, CR and LF. Digit
 * fields and tax letters add their own checks on top, and any violation throws
 * InvalidOperationException naming the field.
 */
using System;
namespace NorvaFen.Infrastructure.Prro{public static class PrroNativeProductFiscalMetadataPolicy{public static PrroNativeProductFiscalMetadata NormalizeAndValidate(PrroNativeProductFiscalMetadata value){if(value==null)throw new ArgumentNullException("value");if(value.ProductId<=0)throw new InvalidOperationException("Native PRRO product ProductId is invalid.");return new PrroNativeProductFiscalMetadata{ProductId=value.ProductId,FiscalCode=RequiredText(value.FiscalCode,"FiscalCode",128),Barcode=OptionalDigits(value.Barcode,"Barcode",64),Uktzed=OptionalDigits(value.Uktzed,"UKTZED",10),UnitCode=RequiredDigits(value.UnitCode,"UnitCode",10),UnitName=RequiredText(value.UnitName,"UnitName",64),TaxLetters=NormalizeTaxLetters(value.TaxLetters),Source=RequiredText(value.Source,"Source",128)};}
/// <summary>
/// A null on either side gives false instead of throwing, but invalid non-null metadata still
/// throws from NormalizeAndValidate.
/// </summary>
public static bool Equivalent(PrroNativeProductFiscalMetadata left,PrroNativeProductFiscalMetadata right){if(left==null||right==null)return false;var a=NormalizeAndValidate(left);var b=NormalizeAndValidate(right);return a.ProductId==b.ProductId&&a.FiscalCode==b.FiscalCode&&a.Barcode==b.Barcode&&a.Uktzed==b.Uktzed&&a.UnitCode==b.UnitCode&&a.UnitName==b.UnitName&&a.TaxLetters==b.TaxLetters&&a.Source==b.Source;}
/// <summary>
/// Letters are uppercased after trimming, so " ab " becomes "AB", while "a b" throws on its inner
/// space.
/// </summary>
private static string NormalizeTaxLetters(string value){var letters=RequiredText(value,"TaxLetters",15).ToUpperInvariant();foreach(char ch in letters)if(char.IsWhiteSpace(ch)||char.IsControl(ch)||ch==','||ch==';'||ch=='|'||ch=='<'||ch=='>'||ch=='&')throw new InvalidOperationException("TaxLetters contains a prohibited separator/control character.");return letters;}
/// <summary>
/// Blank or whitespace-only input becomes null instead of an error; anything else must pass the
/// full digit check.
/// </summary>
private static string OptionalDigits(string value,string name,int max){return string.IsNullOrWhiteSpace(value)?null:RequiredDigits(value,name,max);}
/// <summary>
/// Only ASCII '0' to '9' pass, so signs, inner spaces and any other character throw.
/// </summary>
private static string RequiredDigits(string value,string name,int max){string t=RequiredText(value,name,max);foreach(char ch in t)if(ch<'0'||ch>'9')throw new InvalidOperationException(name+" must contain digits only.");return t;}
/// <summary>
/// Length is checked after trimming, so a padded value that fits once trimmed is accepted.
/// </summary>
private static string RequiredText(string value,string name,int max){string t=(value??string.Empty).Trim();if(t.Length==0)throw new InvalidOperationException(name+" is required.");if(t.Length>max)throw new InvalidOperationException(name+" exceeds safety length.");foreach(char ch in t)if(char.IsControl(ch)&&ch!='\t'&&ch!='\r'&&ch!='\n')throw new InvalidOperationException(name+" contains a prohibited control character.");return t;}}}

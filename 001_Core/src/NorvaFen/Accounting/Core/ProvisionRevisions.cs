/*
 * Rules for provision measurement revisions. Method accepts only ManualTarget or AgingPercent.
 * Rate accepts 0–10000 basis points. Seal reduces a method and its aging buckets to a SHA-256
 * fingerprint, so two revisions with the same method and buckets in the same order get the same
 * seal.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// MaxDays set to null marks an open-ended bucket. In the seal text it appears as "*".
    /// </summary>
    public sealed class ProvisionAgingBucketDraft
    {
        public int MinDays { get; set; }
        public int? MaxDays { get; set; }
        public int RateBps { get; set; }
    }

    public static class ProvisionRevisionPolicy
    {
        public static string Method(string x) { var v=(x??"").Trim(); if(v!="ManualTarget"&&v!="AgingPercent") throw new InvalidOperationException("Unknown provision measurement method."); return v; }
        public static int Rate(int x) { if(x<0||x>10000) throw new InvalidOperationException("Provision rate must be 0..10000 bps."); return x; }
        /// <summary>
        /// Builds text such as "AgingPercent|0:30:100|31:*:500" and returns its UTF-8 SHA-256 as
        /// lowercase hex. Bucket order changes the seal. Every rate is range-checked while the text
        /// is built, so one bad bucket throws. A null bucket list seals the method alone.
        /// </summary>
        public static string Seal(string method, IList<ProvisionAgingBucketDraft> b)
        {
            var s=new StringBuilder(); s.Append(Method(method));
            if(b!=null) foreach(var x in b) s.Append('|').Append(x.MinDays).Append(':').Append(x.MaxDays.HasValue?x.MaxDays.Value.ToString():"*").Append(':').Append(Rate(x.RateBps));
            using(SHA256 h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s.ToString()))).Replace("-","").ToLowerInvariant();}
        }
    }
}

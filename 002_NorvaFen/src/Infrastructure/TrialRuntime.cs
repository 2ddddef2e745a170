/*
 * Keeps a trial's running time on the device in an encrypted file and turns it into access
 * decisions from local, monotonic and boot clocks. The store reads and writes one DPAPI-protected
 * JSON state under a per-file mutex; access goes through a callback that receives the current
 * state and returns the next one to write. The engine validates each state against its signed
 * token, advances the effective time so it never decreases, and flags clock review when the wall
 * or boot clock runs backward. A verified server reply replaces the state and re-anchors all
 * clocks, and a short-lived in-memory checkpoint avoids reopening the file on every decision.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// All millisecond fields are Unix epoch milliseconds, except the boot fields, which are
    /// milliseconds since system start. Validate rejects any state whose version is not 1.
    /// </summary>
    internal sealed class TrialClientState
    {
        public int Version{get;set;}=1;
        public string ComputerId{get;set;}
        public string Token{get;set;}
        public string SyncRevision{get;set;}
        /// <summary>
        /// Server time at the last sync; Validate requires it to be no earlier than five minutes
        /// before the token's issue time.
        /// </summary>
        public long ServerSyncMilliseconds{get;set;}
        public long WallAtSyncMilliseconds{get;set;}
        /// <summary>
        /// Highest trial time granted so far; Advance only ever raises it.
        /// </summary>
        public long EffectiveMilliseconds{get;set;}
        public long LastWallMilliseconds{get;set;}
        /// <summary>
        /// Once set it stays set, and Advance keeps returning clock review until a server reply
        /// writes a fresh state with it cleared.
        /// </summary>
        public bool ClockReview{get;set;}
        public string BootIdentity{get;set;}
        /// <summary>
        /// Boot tick count and effective time recorded together, so elapsed uptime in the same boot
        /// session can be added to the trial time.
        /// </summary>
        public long BootAnchorMilliseconds{get;set;}
        public long EffectiveAtBootAnchorMilliseconds{get;set;}
        public long LastBootMilliseconds{get;set;}
    }

    /// <summary>
    /// State is serialized to JSON, encrypted for the current Windows user with entropy derived
    /// from the computer id, and written by replacing the file.
    /// </summary>
    internal sealed class TrialProtectedStateStore:ITrialStampedStateStore
    {
        /// <summary>
        /// The 64 KiB cap applies to the file, the decrypted bytes and the JSON length.
        /// </summary>
        const int MaxBytes=64*1024;
        readonly string _path,_mutexName;readonly byte[] _entropy;
        internal TrialProtectedStateStore(string path,string computerId)
        {
            _path=Path.GetFullPath(path);
            using(var sha=SHA256.Create())
            {
                // Entropy bound to the computer id means a file written for another id fails to
                // decrypt.
                _entropy=sha.ComputeHash(Encoding.UTF8.GetBytes("NorvaFen.TrialState.v1|"+computerId));
                // The mutex name comes from a hash of the upper-cased full path, so processes in
                // the same session using the same file share one lock.
                _mutexName="Local\\NorvaFen-Trial-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()))).Replace("-","");
            }
        }
        internal static string DefaultPath{get{return Path.Combine(AppPaths.LicenseDirectory,"desktop-trial-v1.dat");}}
        public string LastAccessStamp{get;private set;}
        /// <summary>
        /// Cheap change marker: length, last-write ticks and creation ticks, or "missing"; the
        /// engine compares it to see whether anyone touched the file.
        /// </summary>
        public string GetStamp()
        {
            var file=new FileInfo(_path);
            if(!file.Exists)return "missing";
            return file.Length+":"+file.LastWriteTimeUtc.Ticks+":"+file.CreationTimeUtc.Ticks;
        }
        /// <summary>
        /// Runs the callback under the mutex; a null first tuple item means nothing is written.
        /// With verifiedOnlineRecovery an unreadable file is handed over as null so a server reply
        /// can replace it, and the old file is kept as a backup.
        /// </summary>
        public T Access<T>(Func<TrialClientState,Tuple<TrialClientState,T>> action,bool verifiedOnlineRecovery=false)
        {
            using(var mutex=new Mutex(false,_mutexName))
            {
                bool owned=false;
                try
                {
                    // Waits up to five seconds; a mutex abandoned by a dead process is still
                    // acquired and counted as owned.
                    try{owned=mutex.WaitOne(TimeSpan.FromSeconds(5));}
                    catch(AbandonedMutexException){owned=true;}
                    if(!owned)throw new IOException("Пробний доступ перевіряє інший процес. Спробуйте ще раз.");
                    TrialClientState state;
                    // Outside recovery, decryption or parse failures propagate to the caller
                    // unchanged.
                    try{state=Read();}
                    catch(Exception ex)when(verifiedOnlineRecovery&&(ex is System.Security.Cryptography.CryptographicException
                        ||ex is InvalidDataException||ex is ArgumentException||ex is InvalidOperationException)){state=null;}
                    var result=action(state);var next=result.Item1;
                    if(next!=null)Write(next,verifiedOnlineRecovery);
                    // Taken after this process's own write, so the engine's cache is not
                    // invalidated by its own changes.
                    LastAccessStamp=GetStamp();
                    return result.Item2;
                }
                finally{if(owned)mutex.ReleaseMutex();}
            }
        }
        TrialClientState Read()
        {
            if(!File.Exists(_path))return null;
            // The size check comes before reading so an oversized file is never loaded into
            // memory.
            var info=new FileInfo(_path);if(info.Length>MaxBytes)throw new InvalidDataException("Trial state size.");
            byte[] encrypted=File.ReadAllBytes(_path),clear=null;string text=null;
            try
            {
                // Fails with CryptographicException when the file was protected by another user or
                // with other entropy.
                clear=ProtectedData.Unprotect(encrypted,_entropy,DataProtectionScope.CurrentUser);
                if(clear.Length>MaxBytes)throw new InvalidDataException("Trial state size.");
                // The strict decoder throws on invalid UTF-8 instead of substituting characters.
                text=new UTF8Encoding(false,true).GetString(clear);
                return Serializer().Deserialize<TrialClientState>(text)??throw new InvalidDataException("Trial state missing.");
            }
            finally{if(clear!=null)Array.Clear(clear,0,clear.Length);}
        }
        static JavaScriptSerializer Serializer(){return new JavaScriptSerializer{MaxJsonLength=MaxBytes,RecursionLimit=8};}
        void Write(TrialClientState state,bool preservePrevious)
        {
            // The plaintext buffer is zeroed as soon as it has been encrypted.
            var clear=Encoding.UTF8.GetBytes(Serializer().Serialize(state));byte[] encrypted;
            try{encrypted=ProtectedData.Protect(clear,_entropy,DataProtectionScope.CurrentUser);}finally{Array.Clear(clear,0,clear.Length);}
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // A unique temp name with CreateNew means concurrent writers never share a partial
            // file.
            var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                // Flush(true) forces the bytes to disk before the temp file takes the real file's
                // place.
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {stream.Write(encrypted,0,encrypted.Length);stream.Flush(true);}
                // File.Replace swaps the new content in; during recovery the previous file is kept
                // under a timestamped backup name. When no file exists, a plain move is used.
                if(File.Exists(_path))File.Replace(temp,_path,
                    preservePrevious?_path+".before-recovery-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N"):null);
                else File.Move(temp,_path);
            }
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
    }

    /// <summary>
    /// Provides three clock sources: wall time, a per-instance stopwatch, and uptime plus a boot
    /// identity that changes when the machine restarts.
    /// </summary>
    internal sealed class TrialSystemClock:ITrialClock,ITrialBootClock
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();
        /// <summary>
        /// Monotonic within this process, starting at zero when the clock object is created.
        /// </summary>
        readonly Stopwatch _clock=Stopwatch.StartNew();
        /// <summary>
        /// The boot identity is queried once and then reused for the life of this clock.
        /// </summary>
        readonly Lazy<string> _bootIdentity=new Lazy<string>(ReadBootIdentity);
        public DateTimeOffset WallUtc{get{return DateTimeOffset.UtcNow;}}
        public long ElapsedMilliseconds{get{return _clock.ElapsedMilliseconds;}}
        public string BootIdentity{get{return _bootIdentity.Value;}}
        /// <summary>
        /// Milliseconds since system start; the checked cast throws OverflowException instead of
        /// wrapping to a negative value.
        /// </summary>
        public long BootMilliseconds{get{return checked((long)GetTickCount64());}}
        /// <summary>
        /// Returns the last boot time as UTC ticks text from the first WMI operating-system
        /// instance, so it differs after each restart.
        /// </summary>
        static string ReadBootIdentity()
        {
            try
            {
                var scope=new ManagementScope(@"\\.\root\cimv2");
                using(var searcher=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem"),
                    new EnumerationOptions{Timeout=TimeSpan.FromSeconds(5)}))
                using(var instances=searcher.Get())foreach(ManagementObject instance in instances)using(instance)
                    return ManagementDateTimeConverter.ToDateTime(Convert.ToString(instance["LastBootUpTime"],CultureInfo.InvariantCulture))
                        .ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch(Exception ex)when(ex is ManagementException||ex is UnauthorizedAccessException||ex is ArgumentException
                ||ex is System.Runtime.InteropServices.COMException){}
            // Null when WMI fails or returns no instance; Advance then flags clock review.
            return null;
        }
    }

    /// <summary>
    /// Serializes all decisions through one lock and remembers the validated token so its signature
    /// is checked once per token string.
    /// </summary>
    internal sealed class TrialRuntimeEngine
    {
        private readonly string _computerId;
        private readonly Func<string,string> _keys;
        private readonly ITrialStateStore _store;
        private readonly ITrialClock _clock;
        private string _validatedToken;
        private string _revision;
        private VerifiedTrialEntitlement _entitlement;
        /// <summary>
        /// Stopwatch reading and effective time captured together when a sync revision is first
        /// seen; elapsed process time is added to the latter.
        /// </summary>
        private long _monoStart;
        private long _monoUtcStart;
        internal string LastProblem{get;private set;}
        private readonly object _gate=new object();
        private TrialClientState _cachedState;
        private string _cacheStamp;
        /// <summary>
        /// Stopwatch time of the last file checkpoint; the cached state is reused only within 500
        /// ms of it.
        /// </summary>
        private long _checkpointAt;
        private TrialAccessState _lastState;
        const long CheckpointIntervalMilliseconds=500;
        internal TrialRuntimeEngine(string computerId,Func<string,string> keys,ITrialStateStore store,ITrialClock clock)
        {_computerId=computerId;_keys=keys;_store=store;_clock=clock;}
        internal TrialAccessDecision GetDecision(bool validPerpetual)
        {
            // A perpetual license skips the state file entirely.
            if(validPerpetual)return TrialEntitlementPolicy.Evaluate(true,null,_clock.WallUtc);
            lock(_gate)
            {
                try
                {
                    var stamped=_store as ITrialStampedStateStore;
                    var now=_clock.ElapsedMilliseconds;
                    // The cache is used only when the stopwatch has not gone backward, less than
                    // 500 ms have passed and the file stamp is unchanged since this engine's last
                    // access.
                    if(_cachedState!=null&&stamped!=null&&now>=_checkpointAt&&now-_checkpointAt<CheckpointIntervalMilliseconds
                       &&stamped.GetStamp()==_cacheStamp)
                    {
                        var cached=Advance(_cachedState);
                        // A cached result is returned only if the outcome is unchanged; otherwise
                        // the full path below writes the new state to the file.
                        if(cached.State==_lastState)return cached;
                    }
                    TrialClientState checkpointState=null;
                    var decision=_store.Access(state=>{
                        // With no stored state nothing is written, and the decision is activation
                        // required.
                        if(state==null)return Tuple.Create<TrialClientState,TrialAccessDecision>(null,
                            TrialEntitlementPolicy.Evaluate(false,null,_clock.WallUtc));
                        Validate(state);
                        // For the same token the file and cache are merged by taking the later
                        // times and keeping clock review, so a file written earlier cannot roll
                        // back progress seen here.
                        if(_cachedState!=null&&state.Token==_cachedState.Token)
                        {
                            state.EffectiveMilliseconds=Math.Max(state.EffectiveMilliseconds,_cachedState.EffectiveMilliseconds);
                            state.LastWallMilliseconds=Math.Max(state.LastWallMilliseconds,_cachedState.LastWallMilliseconds);
                            state.ClockReview=state.ClockReview||_cachedState.ClockReview;
                        }
                        // Advance changes the state in place, so the value written and the value
                        // cached are the same advanced object.
                        var result=Advance(state);checkpointState=state;
                        return Tuple.Create<TrialClientState,TrialAccessDecision>(state,result);
                    });
                    // The stamp recorded is the one taken after the write, matching what GetStamp
                    // will return until another process changes the file.
                    _cachedState=checkpointState;_cacheStamp=stamped==null?null:stamped.LastAccessStamp;
                    _checkpointAt=_clock.ElapsedMilliseconds;_lastState=decision.State;
                    return decision;
                }
                catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException
                    ||ex is System.Security.Cryptography.CryptographicException||ex is ArgumentException
                    ||ex is InvalidOperationException||ex is OverflowException){_cachedState=null;_cacheStamp=null;LastProblem="Не вдалося перевірити захищений пробний доступ. Відновіть його через сервер або активуйте ліцензію. Дані магазину не змінені.";
                    // Storage, crypto, range and overflow failures clear the cache and deny trial
                    // time, reporting a message in LastProblem.
                    return TrialEntitlementPolicy.Evaluate(false,null,_clock.WallUtc);
                }
            }
        }
        /// <summary>
        /// Accepts only a token that verifies for this computer and whose issue and expiry seconds
        /// match the reply, then writes a fresh state anchored at the server's time.
        /// </summary>
        internal TrialAccessDecision AcceptServerResponse(TrialActivationReply reply)
        {
            VerifiedTrialEntitlement verified;string why;
            if(reply==null||!TrialTokenCodec.TryValidate(reply.Token,_computerId,_keys,out verified,out why))
                throw new InvalidDataException("Серверний пробний доступ не пройшов перевірку підпису та пристрою.");
            // Server time may run at most 300 seconds ahead of the reply's issue time in the other
            // direction, mirroring the five-minute tolerance elsewhere.
            if(reply.IssuedAt!=verified.IssuedAtUtc.ToUnixTimeSeconds()||reply.ExpiresAt!=verified.ExpiresAtUtc.ToUnixTimeSeconds()
               ||reply.ServerNow<reply.IssuedAt-300)throw new InvalidDataException("Некоректний час серверної активації.");
            var now=DateTimeOffset.FromUnixTimeSeconds(reply.ServerNow);
            // All cached validation and monotonic anchors are dropped so the next decision starts
            // from the new state.
            lock(_gate){_validatedToken=null;_entitlement=null;_revision=null;_cachedState=null;_cacheStamp=null;
                _store.Access<bool>(previous=>{
                VerifiedTrialEntitlement previousVerified;string previousWhy;
                // A readable previous state with a different id, issue or expiry means the server
                // sent a different trial period, and the write is refused.
                if(previous!=null&&TrialTokenCodec.TryValidate(previous.Token,_computerId,_keys,out previousVerified,out previousWhy)
                   &&(previousVerified.Id!=verified.Id||previousVerified.IssuedAtUtc!=verified.IssuedAtUtc
                      ||previousVerified.ExpiresAtUtc!=verified.ExpiresAtUtc))
                    throw new InvalidOperationException("Сервер повернув інший пробний період для цього пристрою.");
                // A new random revision makes Advance reset its stopwatch anchor, and effective
                // time restarts at the server's time.
                var state=new TrialClientState{ComputerId=_computerId,Token=reply.Token,SyncRevision=Guid.NewGuid().ToString("N"),
                    ServerSyncMilliseconds=now.ToUnixTimeMilliseconds(),EffectiveMilliseconds=now.ToUnixTimeMilliseconds(),
                    WallAtSyncMilliseconds=_clock.WallUtc.ToUnixTimeMilliseconds(),LastWallMilliseconds=_clock.WallUtc.ToUnixTimeMilliseconds(),
                    ClockReview=false};
                // A boot anchor is stored only when a boot identity is available; without one, the
                // next Advance flags clock review.
                var boot=_clock as ITrialBootClock;if(boot!=null&&!string.IsNullOrWhiteSpace(boot.BootIdentity))
                {state.BootIdentity=boot.BootIdentity;state.BootAnchorMilliseconds=state.LastBootMilliseconds=boot.BootMilliseconds;
                    state.EffectiveAtBootAnchorMilliseconds=state.EffectiveMilliseconds;}
                // Passing true lets an unreadable previous file be replaced, keeping it as a
                // backup.
                return Tuple.Create(state,true);},true);
            LastProblem=null;}
            // The new state goes through the normal decision path, so the result reflects the
            // just-written file.
            return GetDecision(false);
        }
        /// <summary>
        /// Effective time is the largest of the stored value, server sync plus wall progress,
        /// stopwatch progress, and uptime since the boot anchor, so it never decreases. Example:
        /// synced at S with wall W, an hour later wall W+1h gives S+1h; if the wall is then set to
        /// W−1h, wall progress counts as zero and the stored S+1h remains.
        /// </summary>
        private TrialAccessDecision Advance(TrialClientState state)
        {
            var verified=Validate(state);long wall=_clock.WallUtc.ToUnixTimeMilliseconds();
            // Going back more than five minutes behind the highest wall time seen triggers clock
            // review; smaller corrections are tolerated.
            if(wall<state.LastWallMilliseconds-300000)state.ClockReview=true;
            // Negative wall progress is floored at zero, and the checked subtraction throws on
            // overflow instead of wrapping.
            long byWall=Math.Max(0,checked(wall-state.WallAtSyncMilliseconds));
            // The stopwatch anchor resets only when the sync revision changes, so repeated calls
            // keep measuring from the same point.
            if(_revision!=state.SyncRevision){_revision=state.SyncRevision;_monoStart=_clock.ElapsedMilliseconds;_monoUtcStart=state.EffectiveMilliseconds;}
            long elapsed=Math.Max(0,checked(_clock.ElapsedMilliseconds-_monoStart));
            long effective=Math.Max(state.EffectiveMilliseconds,checked(Math.Max(state.ServerSyncMilliseconds+byWall,_monoUtcStart+elapsed)));
            var boot=_clock as ITrialBootClock;
            if(boot!=null)
            {
                var identity=boot.BootIdentity;var bootNow=boot.BootMilliseconds;
                // Missing boot identity, now or in the state, cannot be checked against uptime and
                // so forces clock review.
                if(string.IsNullOrWhiteSpace(identity)||string.IsNullOrWhiteSpace(state.BootIdentity))
                    state.ClockReview=true;
                else if(state.BootIdentity==identity)
                {
                    // Within one boot, uptime must not fall below either the last reading or the
                    // anchor; if it does not, uptime since the anchor is added to the anchored
                    // effective time.
                    bool bootRewound=bootNow<state.LastBootMilliseconds||bootNow<state.BootAnchorMilliseconds;
                    if(bootRewound)state.ClockReview=true;
                    else effective=Math.Max(effective,checked(state.EffectiveAtBootAnchorMilliseconds+bootNow-state.BootAnchorMilliseconds));
                }
                else
                {
                    // After a restart the wall clock must have moved at least one second past the
                    // last seen wall time, otherwise review is flagged; the anchor then moves to
                    // this boot.
                    if(wall<=state.LastWallMilliseconds+1000)state.ClockReview=true;
                    state.BootIdentity=identity;state.BootAnchorMilliseconds=bootNow;
                    state.EffectiveAtBootAnchorMilliseconds=effective;
                }
                state.LastBootMilliseconds=bootNow;
            }
            // Both values are written back into the state, which the caller persists or caches.
            state.EffectiveMilliseconds=effective;state.LastWallMilliseconds=Math.Max(state.LastWallMilliseconds,wall);
            LastProblem=state.ClockReview?"Системний час повернувся назад. Підключіться до сервера, щоб звірити пробний доступ; дані збережені.":null;
            // Review returns no remaining time and takes precedence over expiry.
            if(state.ClockReview)return new TrialAccessDecision{State=TrialAccessState.ClockReview,ExpiresAtUtc=verified.ExpiresAtUtc};
            var effectiveUtc=DateTimeOffset.FromUnixTimeMilliseconds(effective);
            // Passing effective time as both wall and trusted server time makes Evaluate compare
            // expiry against it directly, skipping its own high-water checks.
            return TrialEntitlementPolicy.Evaluate(false,verified,effectiveUtc,null,effectiveUtc);
        }
        /// <summary>
        /// Checks identity fields, the token signature (once per token string) and the ordering
        /// between stored times; any breach throws InvalidDataException.
        /// </summary>
        private VerifiedTrialEntitlement Validate(TrialClientState state)
        {
            // SyncRevision must be a 32-character hexadecimal GUID, the format written by
            // AcceptServerResponse.
            if(state.Version!=1||state.ComputerId!=_computerId||!Guid.TryParseExact(state.SyncRevision??"","N",out _)||state.Token==null)
                throw new InvalidDataException("Trial state identity.");
            if(_validatedToken!=state.Token)
            {
                VerifiedTrialEntitlement verified;string why;
                if(!TrialTokenCodec.TryValidate(state.Token,_computerId,_keys,out verified,out why))throw new InvalidDataException("Trial state signature.");
                _validatedToken=state.Token;_entitlement=verified;
            }
            long min=_entitlement.IssuedAtUtc.AddMinutes(-5).ToUnixTimeMilliseconds();
            // Requires sync no earlier than five minutes before issue, effective at or after sync,
            // non-negative wall values and last wall at or after wall at sync.
            if(state.ServerSyncMilliseconds<min||state.EffectiveMilliseconds<state.ServerSyncMilliseconds
               ||state.LastWallMilliseconds<0||state.WallAtSyncMilliseconds<0||state.LastWallMilliseconds<state.WallAtSyncMilliseconds)
                throw new InvalidDataException("Trial state clock.");
            if(state.BootIdentity!=null)
            {
                // Boot fields are checked only when a boot identity is stored; identity length is
                // capped at 128 characters.
                if(state.BootIdentity.Length>128||state.BootAnchorMilliseconds<0||state.LastBootMilliseconds<state.BootAnchorMilliseconds
                   ||state.EffectiveAtBootAnchorMilliseconds<state.ServerSyncMilliseconds)
                    throw new InvalidDataException("Trial state boot clock.");
            }
            // These conversions are called for their range check: values outside the
            // DateTimeOffset range throw ArgumentOutOfRangeException, which GetDecision catches as
            // an ArgumentException.
            DateTimeOffset.FromUnixTimeMilliseconds(state.EffectiveMilliseconds);
            DateTimeOffset.FromUnixTimeMilliseconds(state.LastWallMilliseconds);
            DateTimeOffset.FromUnixTimeMilliseconds(state.WallAtSyncMilliseconds);
            return _entitlement;
        }
    }
}

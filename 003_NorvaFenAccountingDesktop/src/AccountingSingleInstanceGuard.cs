/*
 * Keeps one process per accounting data root by holding a session-local named mutex whose name
 * comes from the normalized root path. TryAcquire returns either a guard that owns the mutex or
 * false when another holder has it. Disposing the guard releases ownership and closes the handle.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingSingleInstanceGuard : IDisposable
    {
        private readonly Mutex _mutex;
        private bool _owns;

        private AccountingSingleInstanceGuard(Mutex mutex, bool owns) { _mutex=mutex; _owns=owns; }

        public static bool TryAcquire(string dataRoot, out AccountingSingleInstanceGuard guard)
        {
            guard=null;
            var mutex=new Mutex(false,BuildMutexName(dataRoot));
            var owns=false;
            try
            {
                // WaitOne(0) polls without blocking. An AbandonedMutexException means the previous
                // owner exited without releasing; the wait still grants ownership, so it counts as
                // acquired.
                try { owns=mutex.WaitOne(0,false); }
                catch(AbandonedMutexException){ owns=true; }
                if(!owns)
                {
                    mutex.Dispose();
                    return false;
                }
                guard=new AccountingSingleInstanceGuard(mutex,true);
                return true;
            }
            catch
            {
                if(!owns) mutex.Dispose();
                throw;
            }
        }

        public static string BuildMutexName(string dataRoot)
        {
            if(string.IsNullOrWhiteSpace(dataRoot))
                throw new ArgumentException("Accounting data root is required.","dataRoot");
            // The path is made full, stripped of trailing separators and upper-cased, so C:\Data\
            // and c:\data map to the same name.
            var full=Path.GetFullPath(dataRoot.Trim()).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).ToUpperInvariant();
            var bytes=Encoding.UTF8.GetBytes(full);
            try
            {
                using(var sha=SHA256.Create())
                {
                    var hash=sha.ComputeHash(bytes);
                    try
                    {
                        var hex=new StringBuilder(24);
                        // Only the first 12 hash bytes are used, giving 24 hex characters in the
                        // name.
                        for(var i=0;i<12;i++)
                            hex.Append(hash[i].ToString("x2",CultureInfo.InvariantCulture));
                        return "Local\\NorvaFen.Accounting."+hex;
                    }
                    finally { Array.Clear(hash,0,hash.Length); }
                }
            }
            finally { Array.Clear(bytes,0,bytes.Length); }
        }

        public void Dispose()
        {
            if(_mutex==null) return;
            if(_owns)
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, e.g. when Dispose runs on a different thread. That exception is
                // swallowed and the handle is still disposed.
                try { _mutex.ReleaseMutex(); }
                catch(ApplicationException){}
                _owns=false;
            }
            _mutex.Dispose();
        }
    }
}

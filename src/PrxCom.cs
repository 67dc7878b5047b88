using System;
using System.Collections.Generic;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    // The lock object that a SimpleLock holds.
    public class PrxCriticalSection
    {
    }

    public class SimpleLock : IDisposable
    {
        private PrxCriticalSection crit_;

        public SimpleLock( ref PrxCriticalSection c, bool f )
        {
            if( f )
            {
                Monitor.Enter( c );
                crit_ = c;
            }
        }
        public void Dispose()
        {
            if( crit_ != null )
            {
                Monitor.Exit( crit_ );
                crit_ = null;
            }
        }
    }

    // A row of a remote dataset, its values keyed by field key.
    public class Record
    {
        private Dictionary<uint, object> fields_ = new Dictionary<uint, object>();

        public void SetField( uint k, object v )
        {
            fields_[k] = v;
        }
        public void GetField( uint k, out int v )
        {
            object o;
            v = fields_.TryGetValue( k, out o ) && o is int ? (int)o : 0;
        }
        public void GetField( uint k, out uint v )
        {
            int i;
            GetField( k, out i );
            v = (uint)i;
        }
        public void GetField( uint k, out string v )
        {
            object o;
            fields_.TryGetValue( k, out o );
            v = o as string;
        }
        public void GetField( uint k, out byte[] v )
        {
            object o;
            fields_.TryGetValue( k, out o );
            v = o as byte[];
        }
    }
}

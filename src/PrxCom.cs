/*
 * Small shared helpers: a Monitor-based lock released by Dispose, and the Record that holds one
 * row's values by field key. Typed getters on the Record return a default value instead of
 * throwing when a key is missing.
 */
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

        /// <summary>
        /// The lock is taken only when enter is true. With false, crit_ stays null and Dispose does
        /// nothing.
        /// </summary>
        public SimpleLock( ref PrxCriticalSection c, bool enter )
        {
            if( enter )
            {
                Monitor.Enter( c );
                crit_ = c;
            }
        }
        public void Dispose()
        {
            // Clearing crit_ makes a second Dispose a no-op, so Monitor.Exit is not called twice.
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
            // Setting a key again replaces the earlier value.
            fields_[k] = v;
        }
        public void GetField( uint k, out int v )
        {
            object o = Field( k );
            // A missing key, or a value that is not an int, gives 0.
            v = o is int ? (int)o : 0;
        }
        public void GetField( uint k, out uint v )
        {
            int i;
            GetField( k, out i );
            // In the default unchecked context, a negative value is reinterpreted. For example, -1
            // becomes 4294967295.
            v = (uint)i;
        }
        public void GetField( uint k, out string v )
        {
            // Null when the key is missing or holds another type. The byte[] overload below
            // behaves the same way.
            v = Field( k ) as string;
        }
        public void GetField( uint k, out byte[] v )
        {
            v = Field( k ) as byte[];
        }
        private object Field( uint k )
        {
            object o;
            fields_.TryGetValue( k, out o );
            return o;
        }
    }
}

/*
 * Supplies the platform side that ProxyDataObject calls into: format name and id lookup,
 * registration of new format names, streams for files, and logging. RegisterFormat adds to the
 * same table that FormatFromName and FormatName read, so a registered name resolves in both
 * directions afterwards. The data and error enumeration overrides do no work and each reports 0.
 */
using System.Collections.Generic;
using System.IO;

using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Example
{
    // The platform's part of a data object, the plainest way: a name/id table whose registered
    // formats start at 0xc000, files written under one folder, and a log on a writer.
    public class ExampleDataObject : ProxyDataObject
    {
        /// <summary>
        /// Standard ids are loaded here at construction. Registered names join the same table, and
        /// they get ids above any of these.
        /// </summary>
        private Dictionary<string, uint> ids_ = new Dictionary<string, uint>
        {
            { "CF_TEXT", 1 }, { "CF_BITMAP", 2 }, { "CF_DIB", 8 }, { "CF_UNICODETEXT", 13 }
        };
        /// <summary>
        /// Counter for the next registered id. It only increases, so no id is handed out twice
        /// within one instance.
        /// </summary>
        private uint next_ = 0xc000;
        private string dir_;
        private InstanceLogger log_;

        public ExampleDataObject( string d, TextWriter w )
        {
            dir_ = d;
            log_ = new InstanceLogger( w );
        }

        public override int BeginEnumData( FormatEtc f ) { return 0; }
        public override byte[] EnumNextData( int f ) { return null; }
        public override int EndEnumData() { return 0; }
        public override int BeginEnumErrors() { return 0; }
        public override int EnumNextError( out Record error ) { error = null; return 0; }
        public override int EndEnumErrors() { return 0; }

        public override uint FormatFromName( string name )
        {
            uint id;
            // A name not in the table gives 0. For example, "HTML Format" gives 0 before it is
            // registered.
            return ids_.TryGetValue( name, out id ) ? id : 0;
        }
        public override string FormatName( uint f )
        {
            // Linear scan by value. An unknown id gives the empty string, and the callers then
            // have no name to show.
            foreach( KeyValuePair<string, uint> p in ids_ )
            {
                if( p.Value == f )
                {
                    return p.Key;
                }
            }
            return "";
        }
        public override uint RegisterFormat( string name )
        {
            // A repeated name keeps its id and uses no counter value. The first new name gets
            // 0xc000, a repeat of it still gets 0xc000, and the next new name gets 0xc001. A
            // standard name such as CF_TEXT returns its fixed id, 1.
            if( !ids_.ContainsKey( name ) )
            {
                ids_.Add( name, next_++ );
            }
            return ids_[name];
        }
        protected override Stream GetWriteStreamForFile( string filename )
        {
            // File.Create overwrites a file that already exists under the folder.
            return File.Create( Path.Combine( dir_, filename ) );
        }

        public override InstanceLogger Log
        {
            get { return log_; }
        }
    }
}

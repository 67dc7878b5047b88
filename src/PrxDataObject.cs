/*
 * Keeps a cache of clipboard format descriptors and their bytes, filled from a remote message
 * server and read back by format. DelayRenderDataset stores the server and turns each record of
 * the "format" dataset into a cache entry through DelayRenderData. RenderDataViaDataset then finds
 * an entry's size and name and pulls its bytes from the "data" dataset into a buffer or a file
 * stream, and CacheData attaches the result to the entry. DelayRenderDataset must run first,
 * because it sets the server that RenderDataViaDataset uses. The cache and the enumeration cursor
 * are shared state, and the upsert, caching and enumeration steps take the critical section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using MsgServer = Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Common.PrxDataObject
{
    /// <summary>
    /// Values are bit flags, so a FormatEtc's tymed_ can hold several media at once, and lookups
    /// match on any shared bit.
    /// </summary>
    public enum Tymed
    {
        TYMED_HGLOBAL = 1,
        TYMED_FILE = 2,
        TYMED_ISTREAM = 4,
        TYMED_ISTORAGE = 8,
        TYMED_GDI = 16,
        TYMED_MFPICT = 32,
        TYMED_ENHMF = 64,
        TYMED_NULL = 0,
        /// <summary>
        /// Equals 1 | 4 = 5, which matches a request for either medium.
        /// </summary>
        TYMED_UNIVERSAL = (TYMED_HGLOBAL | TYMED_ISTREAM),
    }

    /// <summary>
    /// One cache entry: a format id, an optional registered name, a medium mask, a size and the
    /// rendered bytes in data_; for FileContents requests data_ carries a UTF-16 filename instead.
    /// </summary>
    public class FormatEtc
    {
        public ushort format_;
        public string name_;
        public uint aspect_;
        public uint tymed_;
        public uint size_;
        public byte[] data_;
        /// <summary>
        /// Lookup treats -1 and 0 as the same index.
        /// </summary>
        public int index_ = -1;
        public bool local_ = true;

        public FormatEtc()
        {
        }
        public FormatEtc( ushort format, string name = "", int index = -1, bool local = true, Tymed tymed = Tymed.TYMED_HGLOBAL, uint aspect = 1 )
        {
            format_ = format;
            // A name is kept only for ids of 0xC000 and above, since format_ is a ushort and
            // cannot exceed 0xFFFF; for example id 13 with name "x" stores "".
            name_ = (format_ >= 0xc000 && format_ <= 0xffff) ? name : "";
            index_ = index;
            local_ = local;
            tymed_ = (uint)tymed;
            aspect_ = aspect;
        }
        /// <summary>
        /// Copies the descriptor but clears data_, so re-describing a cached format drops any bytes
        /// already rendered for it.
        /// </summary>
        public void Copy( FormatEtc f )
        {
            format_ = f.format_;
            name_ = f.name_;
            aspect_ = f.aspect_;
            tymed_ = f.tymed_;
            size_ = f.size_;
            data_ = null;
            index_ = f.index_;
            local_ = f.local_;
        }
    }

    /// <summary>
    /// Cache lookup returns the first matching entry in insertion order, or null when none matches.
    /// </summary>
    public class FormatCache : List<FormatEtc>
    {
        public FormatEtc Lookup( FormatEtc f )
        {
            // A match needs an equal format and aspect, at least one shared medium bit and an
            // equal index, or both indexes in {-1, 0}; names are not compared. For example, cached
            // tymed 5 with index -1 matches a request with tymed 1 and index 0, because 5 & 1 = 1.
            return Find( s => s.format_ == f.format_ &&
                ( s.tymed_ & f.tymed_) != 0 &&
                s.aspect_ == f.aspect_ &&
                ( s.index_ == f.index_ || 
                  ( s.index_ == -1 || s.index_ == 0 ) && ( f.index_ == -1 || f.index_ == 0 )) );
        }
    }

    /// <summary>
    /// Only the five fixed fields are serialized; names travels alongside and is not written by
    /// GetBytes.
    /// </summary>
    public struct DropFiles
    {
        public uint pFiles;
        public Int32 pt_x;
        public Int32 pt_y;
        public Int32 fNC;
        public Int32 fWide;

    
        public byte[] GetBytes()
        {
            // Five 4-byte fields give 20 bytes, each written in the machine's byte order by
            // BitConverter.
            byte[] buf = new byte[20];
            int i = 0;
            BitConverter.GetBytes(pFiles).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes(pt_x).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes(pt_y).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes(fNC).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes(fWide).CopyTo( buf, i ); i += 4;
            return buf;
        }

        public string[] names;
    };

    /// <summary>
    /// A fixed 592-byte record: 72 bytes of numeric fields followed by a 520-byte field holding 260
    /// UTF-16 characters of filename.
    /// </summary>
    public struct FileDescriptor
    {
        public uint dwFlags;
        public Guid clsid;
        public Int32 sizel_cx, sizel_cy;        // SIZEL
        public Int32 pointl_x, pointl_y;        // POINTL        
        public uint dwFileAttributes;
        public Int64 ftCreationTime;
        public Int64 ftLastAccessTime;
        public Int64 ftLastWriteTime;
        public uint nFileSizeHigh, nFileSizeLow;
        public string cFileName;

        /// <summary>
        /// buf must hold at least 592 bytes from offset 0, or a read runs past the end and throws.
        /// </summary>
        public static FileDescriptor FromData( byte[] buf )
        {
            FileDescriptor f = new FileDescriptor();
            int i = 0;
            
            f.dwFlags = BitConverter.ToUInt32( buf, i ); i += 4;
            f.clsid = new Guid( new ArraySegment<byte>( buf, i, 16 ).ToArray() );  i += 16;
            f.sizel_cx = BitConverter.ToInt32( buf, i ); i += 4;
            f.sizel_cy = BitConverter.ToInt32( buf, i ); i += 4;
            f.pointl_x = BitConverter.ToInt32( buf, i ); i += 4;
            f.pointl_y = BitConverter.ToInt32( buf, i ); i += 4;
            f.dwFileAttributes = BitConverter.ToUInt32( buf, i ); i += 4;
            f.ftCreationTime = BitConverter.ToInt64( buf, i ); i += 8;
            f.ftLastAccessTime = BitConverter.ToInt64( buf, i ); i += 8;
            f.ftLastWriteTime = BitConverter.ToInt64( buf, i ); i += 8;
            f.nFileSizeHigh = BitConverter.ToUInt32( buf, i ); i += 4;
            f.nFileSizeLow = BitConverter.ToUInt32( buf, i ); i += 4;

            string fullname = Encoding.Unicode.GetString( buf, i, 520 );
            // The name must end with a NUL inside the 520-byte field; with no NUL, term is -1 and
            // Substring throws ArgumentOutOfRangeException.
            int term = fullname.IndexOf( '\0' );
            f.cFileName = fullname.Substring( 0, term );

            return f;
        }

        public byte[] GetBytes()
        {
            byte[] buf = new byte[592];
            int i = 0;
            BitConverter.GetBytes( dwFlags ).CopyTo( buf, i ); i += 4;
            clsid.ToByteArray().CopyTo( buf, i ); i += 16;
            BitConverter.GetBytes( sizel_cx ).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes( sizel_cy ).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes( pointl_x ).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes( pointl_y ).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes( dwFileAttributes ).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes( ftCreationTime ).CopyTo( buf, i ); i += 8;
            BitConverter.GetBytes( ftLastAccessTime ).CopyTo( buf, i ); i += 8;
            BitConverter.GetBytes( ftLastWriteTime ).CopyTo( buf, i ); i += 8;
            BitConverter.GetBytes( nFileSizeHigh ).CopyTo( buf, i ); i += 4;
            BitConverter.GetBytes( nFileSizeLow ).CopyTo( buf, i ); i += 4;
            // The rest of the new buffer stays zero, which gives the NUL that FromData looks for;
            // a name over 260 characters does not fit and makes CopyTo throw.
            Encoding.Unicode.GetBytes( cFileName ).CopyTo( buf, i );

            return buf;
        }
    };

    /// <summary>
    /// Derived classes supply format naming, registration, error enumeration and file streams; this
    /// base class owns the format cache and the server connection.
    /// </summary>
    public abstract class ProxyDataObject
    {
        /// <summary>
        /// Passed as the first argument of every log call made here.
        /// </summary>
        private const ulong CliprdrApi = 0x80000000UL;

        protected PrxCriticalSection crit_;
        protected FormatCache formats_;
        protected MsgServer.MessageServer msgserver_;

        public ProxyDataObject()
        {
            crit_ = new PrxCriticalSection();
            formats_ = new FormatCache();
        }

        /// <summary>
        /// Returns the key of the schema field whose name matches; with ClipboardFormatSchema, the
        /// keys are 0 to 5.
        /// </summary>
        public static uint GetFieldIndex( MsgServer.SchemaField[] schema, string name )
        {
            return Array.Find( schema, field => name == field.name ).key;
        }

        // Overrides

        public abstract int BeginEnumData( FormatEtc f );
        public abstract byte[] EnumNextData( int f );
        public abstract int EndEnumData();
        // System provided errors
        public abstract int BeginEnumErrors();
        public abstract int EnumNextError( out Record error );
        public abstract int EndEnumErrors();

        public abstract uint FormatFromName( string name );
        public abstract string FormatName( uint f );
        public abstract uint RegisterFormat( string name );
        protected abstract Stream GetWriteStreamForFile( string filename );

        public abstract InstanceLogger Log
        {
            get;
        }

        /// <summary>
        /// Stores the server for later RenderDataViaDataset calls; a null server returns 0 and
        /// leaves the cache unchanged.
        /// </summary>
        public async Task<int> DelayRenderDataset( MsgServer.MessageServer server )
        {
            msgserver_ = server;
            if( msgserver_ == null )
            {
                return 0;
            }
            MsgServer.RemoteTable t = new MsgServer.RemoteTable( msgserver_ );
            t.SetDataset( "format", "" );

            uint fi_format = GetFieldIndex( ClipboardFormatSchema, "format" );
            uint fi_name = GetFieldIndex( ClipboardFormatSchema, "formatname" );
            uint fi_aspect = GetFieldIndex( ClipboardFormatSchema, "aspect" );
            uint fi_tymed = GetFieldIndex( ClipboardFormatSchema, "tymed" );
            uint fi_sizebytes = GetFieldIndex( ClipboardFormatSchema, "sizebytes" );
            uint fi_lindex = GetFieldIndex( ClipboardFormatSchema, "lindex" );

            var l = await t.EnumerateAsync().ConfigureAwait(false);
            foreach( Record r in l )
            {
                uint format;
                string name;
                uint aspect;
                uint tymed;
                uint sizebytes;
                int lindex = -1;

                r.GetField( fi_format, out format );
                r.GetField( fi_name, out name );
                r.GetField( fi_aspect, out aspect );
                r.GetField( fi_tymed, out tymed );
                r.GetField( fi_sizebytes, out sizebytes );
                // lindex has key 5 in ClipboardFormatSchema, so it is read; with a key of 0 it
                // would keep its default of -1.
                if( fi_lindex > 0 )
                    r.GetField( fi_lindex, out lindex );

                // A named format's id is replaced by the id that RegisterFormat returns here, so
                // cached ids are local ones.
                if( name != null && name.Length > 0 ) {
                    format = RegisterFormat( name );
                }
                // Accepts ids 1 to 0x7FFFFFFE, but DelayRenderData casts to ushort, so an id such
                // as 0x10005 is stored as 5.
                if( format > 0 && format < 0x7fffffff )
                {
                    DelayRenderData( format, name, aspect, tymed, sizebytes, lindex, false );
                    Log.WriteInfo( CliprdrApi, "DelayRenderDataset: cached fmt={0}, name={1}, size={2}, index={3}", format, name, sizebytes, lindex );
                }
                else
                {
                    Log.WriteInfo( CliprdrApi, "DelayRenderDataset: ignored fmt={0}, name={1}, size={2}, index={3}", format, name, sizebytes, lindex );
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 when the format is not cached, its size is 0 or no file stream can be opened,
        /// the HResult when allocation throws, and otherwise the server's enumeration result.
        /// </summary>
        public async Task<int> RenderDataViaDataset( FormatEtc fmtetc )
        {
            ushort format = fmtetc.format_;
            uint size = 0;
            string name = "";
            int index = -1;

            FormatEtc cached = formats_.Lookup( fmtetc );
            if( cached != null )
            {
                size = cached.size_;
                name = cached.name_;
                index = cached.index_;
            }
            Log.WriteInfo( CliprdrApi, "RenderDataViaDataset: fmt={0}, type={1}, index={2}, size={3}", format, name, index, size );

            // An uncached format also arrives here with size 0, so cached is non-null in the rest
            // of the method.
            if( size == 0 )
            {
                return 1;
            }

            byte[] data = null; 
            // FileContents is written to a stream, so no buffer of the advertised size is
            // allocated for it.
            if( name != "FileContents" )
            {
                try
                {
                    data = new byte[size];
                }
                catch( Exception e )
                {
                    Log.WriteError( CliprdrApi, "RenderDataViaDatase: new byet[{0}] threw exception e", size, e );
                    return e.HResult;
                }
            }

            MsgServer.RemoteTable t = new MsgServer.RemoteTable( msgserver_ );
            string path = "";
            if( name != null && name.Length > 0 && index >= 0 )
            {
                // For example, format 49330, name FileContents and index 2 give the path
                // "49330\FileContents\2".
                path = string.Format( "{0}\\{1}\\{2}", format, name, index );
            }
            else if( name != null && name.Length > 0 )
            {
                path = string.Format( "{0}\\{1}", format, name );
            }
            else
            {
                path = string.Format( "{0}", format );
            }
            t.SetDataset( "data", path );
            Stream stream = null;
            MsgServer.TableCB cb;
            if( name == "FileContents")
            {
                // fmtetc.data_ must already hold the target filename as UTF-16 bytes.
                string filename = Encoding.Unicode.GetString(fmtetc.data_, 0, fmtetc.data_.Length);
                stream = GetWriteStreamForFile(filename);
                if ( stream == null)
                {
                    Log.WriteError( CliprdrApi, "RenderDataViaDataset: GetWriteStreamForFile({0}) failed", filename);
                    return 1;
                }
                cb = new MsgServer.StreamDataHandler( stream );
                // After a successful transfer, CacheData stores these filename bytes on the entry,
                // not the file contents.
                data = fmtetc.data_;    // overload data arg to pass in the filename
            }
            else
            {
                // The handler gets the buffer by ref and fills it during enumeration.
                cb = new MsgServer.GlobalDataHandler( ref data );
            }
            Log.WriteInfo( CliprdrApi, "RenderDataViaDataset: about to enumerate data" );

            await t.EnumerateWithCallbackAsync( cb ).ConfigureAwait( false );

            Log.WriteInfo( CliprdrApi, "RenderDataViaDataset: resuming from enumerate, result {0}, data size {1}", t.Result, data?.Length ?? 0);
            // The cache is looked up again by the cached descriptor, so the bytes land on the same
            // entry.
            if( t.Result == 0 && data != null )
            {
                CacheData( cached, data );
            }
            // The file stream is closed once enumeration returns, whatever the result.
            if( stream != null )
            {
                stream.Dispose();
            }
            return t.Result;
        }

        // caller supplies list of format/medium pairs
        public int DelayRenderData( uint format, string name, uint aspect, uint tymed, uint size, int index, bool local )
        {
            FormatEtc fmtetc = new FormatEtc();
            fmtetc.format_ = (ushort)format;
            fmtetc.name_ = name;
            fmtetc.aspect_ = aspect;
            fmtetc.tymed_ = tymed;
            fmtetc.size_ = size;
            fmtetc.index_ = index;
            fmtetc.data_ = null;
            fmtetc.local_ = local;
            return DelayRenderData( fmtetc );
        }

        /// <summary>
        /// Under the lock, replaces the matching entry's fields (clearing its data) or else adds f
        /// itself, so the caller's object becomes the cache entry.
        /// </summary>
        public int DelayRenderData( FormatEtc f )
        {
            using( SimpleLock l = new SimpleLock( ref crit_, true ))
            {
                FormatEtc fc = formats_.Lookup( f );
                if( fc != null )
                {
                    fc.Copy( f );
                }
                else
                {
                    formats_.Add( f);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the decimal after "StartHTML:" up to the next newline, CR or space, and returns
        /// the text from that character offset; for example, "StartHTML:0000000105\r\n" keeps
        /// characters from index 105 on. A parse failure or an out-of-range offset returns buf
        /// unchanged.
        /// </summary>
        private byte[] StripWindowsHTMLFormatHeader( byte[] buf )
        {
            string str = Encoding.UTF8.GetString( buf );
            int count = str.IndexOf( "StartHTML:");
            if( count != -1 )
            {
                // 10 is the length of "StartHTML:".
                count += 10;
                char[] breakChars = new char[] { '\n','\r',' ' };
                int term = str.IndexOfAny( breakChars, count );
                if( term != -1 )
                {
                    int start;
                    if( int.TryParse( str.Substring( count, term-count ), out start ) && start >= 0 && start <= str.Length )
                        return Encoding.UTF8.GetBytes( str.Substring( start ));                
                }
            }
            return buf;
        }
        /// <summary>
        /// Stores bytes only on an entry that already exists; a missing entry or any exception
        /// leaves the cache unchanged, and the method returns 0 in every case.
        /// </summary>
        public int CacheData( FormatEtc f, byte[] data )
        {
            try
            {
                using( SimpleLock l = new SimpleLock(ref crit_, true ))
                {
                    FormatEtc fc = formats_.Lookup( f );
                    if ( fc != null )
                    {
                        // HTML Format data starting with "Vers" is taken to carry the header that
                        // StripWindowsHTMLFormatHeader removes; other data is stored as is.
                        if ( f.name_ == "HTML Format" && data.Length >= 4 && data[0] == 'V' && data[1] == 'e' && data[2] == 'r' && data[3] == 's' ) {
                            fc.data_ = StripWindowsHTMLFormatHeader( data );
                        } else {
                            fc.data_ = data;
                        }
                    }
                }
            }
            catch( Exception ) { }
            return 0;
        }

        /// <summary>
        /// Returns null when no entry matches or its bytes have not been rendered yet.
        /// </summary>
        public byte[] RetrieveData( FormatEtc f )
        {
            return formats_.Lookup( f )?.data_;
        }
        public FormatEtc GetCacheEntry( FormatEtc f )
        {
            return formats_.Lookup( f );
        }

        // simple enumerator, which presumes no changes happen during enumeration
        public bool BeginEnumFormats()
        {
            // Resets the cursor to the first entry; until this runs, the cursor is -1 and EnumNext
            // yields nothing.
            using( SimpleLock l = new SimpleLock(ref crit_, true ))
            {
                enumerator_ = 0;
            }
            return true;
        }
        /// <summary>
        /// Each call takes the lock on its own and returns the live entry at the cursor, not a
        /// copy.
        /// </summary>
        public bool EnumNext( out FormatEtc f )
        {
            using( SimpleLock l = new SimpleLock(ref crit_, true ))
            {
                if( enumerator_ != -1 && enumerator_ < formats_.Count)
                {
                    f = formats_[enumerator_++];
                    return true;
                }
            }
            f = null;
            return false;
        }
        /// <summary>
        /// -1 means no enumeration has begun.
        /// </summary>
        protected int enumerator_ = -1;


        private static readonly Tymed [] SupportedMedia = { Tymed.TYMED_HGLOBAL, Tymed.TYMED_ISTREAM, Tymed.TYMED_ENHMF, Tymed.TYMED_MFPICT };

        /// <summary>
        /// Builds a bitmask of ids 1 to 31 and records the first name seen for each id of 0xC000 or
        /// above; for example, names mapping to 1 and 13 give 0x2002.
        /// </summary>
        protected uint MapFormats( string [] names, Dictionary<uint,string> hashNames=null)
        {
            uint bitField = 0;
            foreach( var s in names )
            {
                uint format = FormatFromName( s );
                if( format > 0 && format < 32 )
                {
                    // Id 31 shifts into the sign bit, and the cast to uint gives 0x80000000.
                    bitField |= (uint)(1 << (int)format);
                }
                if( format >= 0xc000 && hashNames != null && !hashNames.ContainsKey( format ) )
                {
                    hashNames.Add( format, s );
                }
            }
            return bitField;
        }

        /// <summary>
        /// Only ids below 32 can be reported as duplicates; higher ids always return false.
        /// </summary>
        protected bool IsDuplicateFormat( uint f, uint bitField )
        {
            if( f < 32 && (1 << (int)f & bitField) != 0 )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Ids of 32 and above are not tracked in the mask.
        /// </summary>
        protected void RecordFormat( ref uint bitField, uint f )
        {
            if( f < 32 )
            {
                bitField |= (uint)(1 << (int)f);
            }
        }

        protected bool IsRedundantFormat( uint f, uint bitField, Dictionary<uint,string> hashNames=null ) 
        {
            // CF_BITMAP is redundant if CF_DIB is present
            if( f == 2 )
            {
                // Bit 8 is the format with id 8 recorded by MapFormats or RecordFormat.
                return ( bitField & (1<<8) ) != 0;
            }

            // Once 0xC004 is among hashNames, every other format except id 2 counts as redundant.
            if( ( f != 0xc004 ) && hashNames != null && hashNames.ContainsKey( 0xc004  ) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keys 0 to 5 are the field indexes that DelayRenderDataset reads from each format record.
        /// </summary>
        public static MsgServer.SchemaField[] ClipboardFormatSchema = new MsgServer.SchemaField[]
        {
            new MsgServer.SchemaField( "format", 'i', 0 ),
            new MsgServer.SchemaField( "formatname", 's', 1 ),
            new MsgServer.SchemaField( "aspect", 'i', 2 ),
            new MsgServer.SchemaField( "tymed", 'i', 3 ),
            new MsgServer.SchemaField( "sizebytes", 'i', 4 ),
            new MsgServer.SchemaField( "lindex", 'i', 5 )
        };
        /// <summary>
        /// A single field with key 0 and type 'p'.
        /// </summary>
        public static MsgServer.SchemaField[] ClipboardDataSchema = new MsgServer.SchemaField[]
        {
            new MsgServer.SchemaField( "data", 'p', 0 )
        };
        /// <summary>
        /// Pairs a message string with an integer code.
        /// </summary>
        public static MsgServer.SchemaField[] ClipboardErrorSchema = new MsgServer.SchemaField[]
        {
            new MsgServer.SchemaField( "message", 's', 0 ),
            new MsgServer.SchemaField( "hresult", 'i', 1 )
        }; 
    }
}

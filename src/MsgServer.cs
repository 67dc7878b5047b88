using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

using Proxy.Mono.Utility.PrxCom;

// The message channel to the remote side. One TCP connection per enumeration: the request is
// the dataset and the path; the reply is the records, each a field count then per field its key,
// its type ('i' int, 's' string, 'p' length-prefixed bytes) and value, then -1 and the result.
namespace Proxy.Mono.Transport.MsgServer
{
    public class SchemaField
    {
        public string name;
        public char type;
        public uint key;

        public SchemaField( string n, char t, uint k )
        {
            name = n;
            type = t;
            key = k;
        }
    }

    public class MessageServer
    {
        private string host_;
        private int port_;

        public MessageServer( string h, int p )
        {
            host_ = h;
            port_ = p;
        }
        internal TcpClient Connect()
        {
            return new TcpClient( host_, port_ );
        }
    }

    public abstract class TableCB
    {
        public abstract void OnRecord( Record r );
    }

    // Copies the bytes of each record's data field into the caller's buffer, one after another.
    public class GlobalDataHandler : TableCB
    {
        private byte[] data_;
        private int offset_;

        public GlobalDataHandler( ref byte[] d )
        {
            data_ = d;
        }
        public override void OnRecord( Record r )
        {
            byte[] b;
            r.GetField( 0, out b );
            Array.Copy( b, 0, data_, offset_, b.Length );
            offset_ += b.Length;
        }
    }

    public class StreamDataHandler : TableCB
    {
        private Stream stream_;

        public StreamDataHandler( Stream s )
        {
            stream_ = s;
        }
        public override void OnRecord( Record r )
        {
            byte[] b;
            r.GetField( 0, out b );
            stream_.Write( b, 0, b.Length );
        }
    }

    public class RemoteTable
    {
        private MessageServer server_;
        private string dataset_;
        private string path_;

        public RemoteTable( MessageServer s )
        {
            server_ = s;
        }

        // 0 when the enumeration ended well; else the remote's error, or -1 for a failed transfer.
        public int Result { get; private set; }

        public void SetDataset( string d, string p )
        {
            dataset_ = d;
            path_ = p;
        }

        public async Task<List<Record>> EnumerateAsync()
        {
            List<Record> l = new List<Record>();
            await Task.Run( () => Enumerate( l.Add ) ).ConfigureAwait( false );
            return l;
        }

        public Task EnumerateWithCallbackAsync( TableCB cb )
        {
            return Task.Run( () => Enumerate( cb.OnRecord ) );
        }

        private void Enumerate( Action<Record> f )
        {
            try
            {
                using( TcpClient c = server_.Connect() )
                {
                    BinaryWriter w = new BinaryWriter( c.GetStream() );
                    w.Write( dataset_ );
                    w.Write( path_ );
                    w.Flush();
                    BinaryReader rd = new BinaryReader( c.GetStream() );
                    int n;
                    while( ( n = rd.ReadInt32() ) >= 0 )
                    {
                        Record r = new Record();
                        for( int i = 0; i < n; i++ )
                        {
                            uint k = rd.ReadUInt32();
                            char t = (char)rd.ReadByte();
                            r.SetField( k, t == 's' ? rd.ReadString() : t == 'p' ? (object)rd.ReadBytes( rd.ReadInt32() ) : rd.ReadInt32() );
                        }
                        f( r );
                    }
                    Result = rd.ReadInt32();
                }
            }
            catch( Exception )
            {
                Result = -1;
            }
        }
    }
}

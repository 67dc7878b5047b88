// Stand-in for the remote session's clipboard end of the message channel: it serves files as the
// remote clipboard's formats over the wire of Proxy.Mono.Transport.MsgServer.
// Usage: ClipboardPeer PORT ITEM..., ITEM being FORMAT=FILE, FORMAT:NAME=FILE or FORMAT:NAME:LINDEX=FILE.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

public class ClipboardPeer
{
    private const int Chunk = 65536;
    private const int DV_E_FORMATETC = unchecked( (int)0x80040064 );

    public static void Main( string[] args )
    {
        TcpListener l = new TcpListener( IPAddress.Loopback, int.Parse( args[0] ) );
        l.Start();
        Console.WriteLine( "listening on 127.0.0.1:{0}", ( (IPEndPoint)l.LocalEndpoint ).Port );
        Serve( l, args.Skip( 1 ).ToArray() );
    }

    // Answers each connection in turn until the listener is stopped.
    public static void Serve( TcpListener l, string[] items )
    {
        string[][] parsed = items.Select( s => s.Split( new char[] { '=' }, 2 ) ).ToArray();
        while( true )
        {
            using( TcpClient c = l.AcceptTcpClient() )
            {
                BinaryReader r = new BinaryReader( c.GetStream() );
                BinaryWriter w = new BinaryWriter( c.GetStream() );
                string dataset = r.ReadString();
                string path = r.ReadString();
                if( dataset == "format" )
                {
                    foreach( string[] item in parsed )
                    {
                        string[] f = item[0].Split( ':' );
                        w.Write( 6 );
                        WriteInt( w, 0, int.Parse( f[0] ) );
                        w.Write( 1u );
                        w.Write( (byte)'s' );
                        w.Write( f.Length > 1 ? f[1] : "" );
                        WriteInt( w, 2, 1 );
                        WriteInt( w, 3, 1 );
                        WriteInt( w, 4, (int)new FileInfo( item[1] ).Length );
                        WriteInt( w, 5, f.Length > 2 ? int.Parse( f[2] ) : -1 );
                    }
                    w.Write( -1 );
                    w.Write( 0 );
                }
                else
                {
                    string[] p = path.Split( '\\' );
                    string[] item = parsed.FirstOrDefault( i => Matches( i[0].Split( ':' ), p ) );
                    if( item != null )
                    {
                        byte[] data = File.ReadAllBytes( item[1] );
                        for( int i = 0; i < data.Length; i += Chunk )
                        {
                            int n = Math.Min( Chunk, data.Length - i );
                            w.Write( 1 );
                            w.Write( 0u );
                            w.Write( (byte)'p' );
                            w.Write( n );
                            w.Write( data, i, n );
                        }
                    }
                    w.Write( -1 );
                    w.Write( item != null ? 0 : DV_E_FORMATETC );
                }
                w.Flush();
            }
        }
    }

    private static void WriteInt( BinaryWriter w, uint k, int v )
    {
        w.Write( k );
        w.Write( (byte)'i' );
        w.Write( v );
    }

    // A named format is found by name and index, since its id differs on the other side.
    private static bool Matches( string[] f, string[] p )
    {
        if( p.Length == 1 )
        {
            return f.Length == 1 && f[0] == p[0];
        }
        string index = p.Length > 2 ? p[2] : "-1";
        return f.Length > 1 && f[1] == p[1] && ( f.Length > 2 ? f[2] : "-1" ) == index;
    }
}

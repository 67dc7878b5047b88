/*
 * Runs ExampleDataObject against ClipboardPeer, which serves temporary files on a loopback port.
 * The xUnit class fixture shares one Remote across these tests, and each test gets a fresh data
 * object and log. The tests cover the cached format list, rendering into memory and into a file,
 * and error results. They also cover refreshing a cache entry and the protected format bookkeeping
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Example;
using Proxy.Mono.Transport.MsgServer;
using Xunit;

// The stand-in remote, serving files made here, on a free port.
public class Remote : IDisposable
{
    /// <summary>
    /// The header is 55 bytes: 13 for the version line, 22 for StartHTML and 20 for EndHTML. The
    /// 15-byte body therefore spans offsets 55 to 70. The file size is 70, and rendering is
    /// expected to yield only the body.
    /// </summary>
    private const string Html = "Version:0.9\r\nStartHTML:0000000055\r\nEndHTML:0000000070\r\n<html>Hi</html>";
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Larger than the peer's 65536-byte chunk, so the file arrives as four records: three full
    /// chunks plus 3392 bytes.
    /// </summary>
    public readonly byte[] Big = new byte[200000];
    private TcpListener listener_ = new TcpListener( IPAddress.Loopback, 0 );

    public Remote()
    {
        // A fixed seed makes the content the same on every run.
        new Random( 1 ).NextBytes( Big );
        File.WriteAllText( Path.Combine( Dir, "text" ), "hello" );
        File.WriteAllText( Path.Combine( Dir, "html" ), Html );
        File.WriteAllBytes( Path.Combine( Dir, "big" ), Big );
        File.WriteAllText( Path.Combine( Dir, "empty" ), "" );
        listener_.Start();
        // The remote ids 49300 and 49301 differ from the local ones. The "0=text" item is expected
        // to be skipped, and "7=empty" has size 0.
        string[] items = { "1=text", "49300:HTML Format=html", "49301:FileContents:0=big", "7=empty", "0=text" };
        // Every file name gets the temporary folder prepended. The loop runs until Dispose stops
        // the listener, which ends it by an exception.
        Task.Run( () => ClipboardPeer.Serve( listener_, items.Select( s => s.Replace( "=", "=" + Dir + "/" ) ).ToArray() ) );
    }

    public MessageServer Server
    {
        // The listener was bound to port 0, so the port the system picked is read back here.
        get { return new MessageServer( "127.0.0.1", ( (IPEndPoint)listener_.LocalEndpoint ).Port ); }
    }

    public void Dispose()
    {
        listener_.Stop();
        Directory.Delete( Dir, true );
    }
}

public class DataObjectTests : IClassFixture<Remote>
{
    private Remote remote_;
    private StringWriter log_ = new StringWriter();
    private ExampleDataObject o_;

    public DataObjectTests( Remote r )
    {
        remote_ = r;
        // xUnit builds a new instance for each test, so every test gets its own log and cache.
        o_ = new ExampleDataObject( r.Dir, log_ );
    }

    private List<FormatEtc> Entries()
    {
        List<FormatEtc> l = new List<FormatEtc>();
        FormatEtc f;
        // BeginEnumFormats must come before EnumNext. Without it, EnumNext yields nothing.
        o_.BeginEnumFormats();
        while( o_.EnumNext( out f ) )
        {
            l.Add( f );
        }
        return l;
    }

    [Fact]
    public async Task FormatListIsCachedWithNamedFormatsRegistered()
    {
        await o_.DelayRenderDataset( remote_.Server );
        // An empty name gives the double space. "1  -1 5" means format 1, no name, index -1 and 5
        // bytes of "hello". The named formats are expected to get local ids 0xc000 and 0xc001 in
        // the order they are listed.
        Assert.Equal( new[] { "1  -1 5", "49152 HTML Format -1 70", "49153 FileContents 0 200000", "7  -1 0" },
            Entries().Select( f => string.Format( "{0} {1} {2} {3}", f.format_, f.name_, f.index_, f.size_ ) ) );
        // The format 0 entry is dropped and logged rather than cached.
        Assert.Contains( "ignored fmt=0", log_.ToString() );
    }

    [Fact]
    public async Task TextAndHtmlRenderIntoMemory()
    {
        await o_.DelayRenderDataset( remote_.Server );
        // 0xc000 is the local id that HTML Format received when the list was cached.
        FormatEtc html = new FormatEtc( 0xc000, "HTML Format" );
        Assert.Equal( 0, await o_.RenderDataViaDataset( new FormatEtc( 1 ) ) );
        Assert.Equal( 0, await o_.RenderDataViaDataset( html ) );
        Assert.Equal( "hello", Encoding.UTF8.GetString( o_.RetrieveData( new FormatEtc( 1 ) ) ) );
        Assert.Equal( "<html>Hi</html>", Encoding.UTF8.GetString( o_.RetrieveData( html ) ) );
    }

    [Fact]
    public async Task FileContentsArrivesWholeInFile()
    {
        await o_.DelayRenderDataset( remote_.Server );
        FormatEtc f = new FormatEtc( 0xc001, "FileContents", 0 );
        // The target file name travels in data_ as UTF-16, and the file lands in the data object's
        // folder.
        f.data_ = Encoding.Unicode.GetBytes( "copy" );
        Assert.Equal( 0, await o_.RenderDataViaDataset( f ) );
        Assert.Equal( remote_.Big, File.ReadAllBytes( Path.Combine( remote_.Dir, "copy" ) ) );
    }

    [Fact]
    public async Task RenderErrorsCacheNothing()
    {
        await o_.DelayRenderDataset( remote_.Server );
        // The zero-size format is expected to give 1, not 0.
        Assert.Equal( 1, await o_.RenderDataViaDataset( new FormatEtc( 7 ) ) );
        // The peer serves no format 9, so its DV_E_FORMATETC result passes through and nothing is
        // cached.
        o_.DelayRenderData( 9, "", 1, 1, 5, -1, false );
        Assert.Equal( unchecked( (int)0x80040064 ), await o_.RenderDataViaDataset( new FormatEtc( 9 ) ) );
        Assert.Null( o_.RetrieveData( new FormatEtc( 9 ) ) );
        // Nothing is expected to listen on port 1, so the transfer fails and the result is -1.
        await o_.DelayRenderDataset( new MessageServer( "127.0.0.1", 1 ) );
        Assert.Equal( -1, await o_.RenderDataViaDataset( new FormatEtc( 9 ) ) );
    }

    [Fact]
    public void DelayRenderDataRefreshesMatchingEntry()
    {
        o_.DelayRenderData( 1, "", 1, 1, 5, -1, false );
        o_.CacheData( new FormatEtc( 1 ), new byte[] { 1 } );
        // The cached entry has index -1, and a request with index 0 is expected to find it.
        Assert.Equal( new byte[] { 1 }, o_.RetrieveData( new FormatEtc( 1, "", 0 ) ) );
        FormatEtc f = new FormatEtc( 1, "", 0, true, Tymed.TYMED_UNIVERSAL );
        f.size_ = 9;
        // Announcing a matching format again should update its size to 9, drop the cached bytes
        // and add no entry.
        o_.DelayRenderData( f );
        Assert.Single( Entries() );
        Assert.Equal( 9u, o_.GetCacheEntry( new FormatEtc( 1 ) ).size_ );
        Assert.Null( o_.RetrieveData( new FormatEtc( 1 ) ) );
    }

    [Fact]
    public void EnumerationYieldsNothingBeforeBegin()
    {
        FormatEtc f;
        o_.DelayRenderData( 1, "", 1, 1, 5, -1, false );
        // Before BeginEnumFormats, EnumNext gives false even though an entry exists.
        Assert.False( o_.EnumNext( out f ) );
        Assert.Single( Entries() );
    }

    [Fact]
    public void FormatBookkeeping()
    {
        Bookkeeping b = new Bookkeeping();
        // The first registration on a fresh object gets 0xc000.
        Assert.Equal( 0xc000u, b.RegisterFormat( "HTML Format" ) );
        Dictionary<uint, string> names = new Dictionary<uint, string>();
        uint bits = b.Map( new[] { "CF_TEXT", "CF_DIB", "HTML Format", "unknown" }, names );
        // Standard ids map to bits: CF_TEXT sets bit 1 and CF_DIB sets bit 8, giving 0x102. The
        // registered name goes into names, and the unknown name is expected to add nothing.
        Assert.Equal( ( 1u << 1 ) | ( 1u << 8 ), bits );
        Assert.Equal( "HTML Format", names[0xc000] );
        Assert.True( b.Duplicate( 8, bits ) );
        Assert.False( b.Duplicate( 13, bits ) );
        // After 13 is recorded, its bit is set and Duplicate reports it.
        b.Record( ref bits, 13 );
        Assert.True( b.Duplicate( 13, bits ) );
        // CF_BITMAP is expected to be redundant when the CF_DIB bit is present, and not redundant
        // without it.
        Assert.True( b.Redundant( 2, bits, null ) );
        Assert.False( b.Redundant( 2, 0, null ) );
        names[0xc004] = "x";
        Assert.True( b.Redundant( 13, 0, names ) );
        Assert.False( b.Redundant( 0xc004, 0, names ) );
    }

    private class Bookkeeping : ExampleDataObject
    {
        /// <summary>
        /// Only the bookkeeping helpers are used, so the folder and writer are placeholders.
        /// </summary>
        public Bookkeeping() : base( "", TextWriter.Null ) { }
        public uint Map( string[] f, Dictionary<uint, string> n ) { return MapFormats( f, n ); }
        public bool Duplicate( uint f, uint b ) { return IsDuplicateFormat( f, b ); }
        public void Record( ref uint b, uint f ) { RecordFormat( ref b, f ); }
        public bool Redundant( uint f, uint b, Dictionary<uint, string> n ) { return IsRedundantFormat( f, b, n ); }
    }
}

/*
 * Checks the byte layouts produced for FileDescriptor and DropFiles. It also checks the matching
 * rules of FormatCache.Lookup and the name handling of FormatEtc.
 */
using System;
using System.Linq;
using Proxy.Mono.Common.PrxDataObject;
using Xunit;

public class StructureTests
{
    [Fact]
    public void FileDescriptorRoundTrips()
    {
        FileDescriptor d = new FileDescriptor
        {
            dwFlags = 1, clsid = Guid.NewGuid(), sizel_cx = 2, sizel_cy = 3, pointl_x = 4, pointl_y = 5,
            dwFileAttributes = 6, ftCreationTime = 7, ftLastAccessTime = 8, ftLastWriteTime = 9,
            nFileSizeHigh = 10, nFileSizeLow = 11, cFileName = "a.txt"
        };
        byte[] b = d.GetBytes();
        // The Win32 FILEDESCRIPTORW layout: 72 bytes of fixed fields plus a 260-character UTF-16
        // name of 520 bytes, which makes 592.
        Assert.Equal( 592, b.Length );
        Assert.Equal( d, FileDescriptor.FromData( b ) );
    }

    [Fact]
    public void DropFilesLaysOutFiveFields()
    {
        DropFiles d = new DropFiles { pFiles = 20, pt_x = -1, pt_y = 2, fNC = 0, fWide = 1 };
        byte[] b = d.GetBytes();
        Assert.Equal( 20, b.Length );
        // Five 32-bit fields at 4-byte offsets, as in the 20-byte DROPFILES header. pFiles = 20
        // points just past the header.
        Assert.Equal( new[] { 20, -1, 2, 0, 1 }, new[] { 0, 4, 8, 12, 16 }.Select( i => BitConverter.ToInt32( b, i ) ) );
    }

    [Fact]
    public void LookupMatchesFormatTymedAspectAndIndex()
    {
        FormatCache c = new FormatCache();
        c.Add( new FormatEtc( 1, "", -1 ) );
        c.Add( new FormatEtc( 2, "", 3, true, Tymed.TYMED_UNIVERSAL ) );
        // An entry with index -1 is expected to match a request for index 0 but not one for index
        // 1. A different tymed or a different sixth argument also gives null.
        Assert.Same( c[0], c.Lookup( new FormatEtc( 1, "", 0 ) ) );
        Assert.Null( c.Lookup( new FormatEtc( 1, "", 1 ) ) );
        Assert.Null( c.Lookup( new FormatEtc( 1, "", -1, true, Tymed.TYMED_ISTREAM ) ) );
        Assert.Null( c.Lookup( new FormatEtc( 1, "", -1, true, Tymed.TYMED_HGLOBAL, 4 ) ) );
        // An entry stored with TYMED_UNIVERSAL matches a TYMED_ISTREAM request. Its index 3 must
        // still match exactly, so a request for index 0 finds nothing.
        Assert.Same( c[1], c.Lookup( new FormatEtc( 2, "", 3, true, Tymed.TYMED_ISTREAM ) ) );
        Assert.Null( c.Lookup( new FormatEtc( 2, "", 0, true, Tymed.TYMED_ISTREAM ) ) );
    }

    [Fact]
    public void FormatEtcKeepsNameOnlyForRegisteredIds()
    {
        // A name is kept only for ids from 0xc000 upward, so 0xbfff loses "x".
        Assert.Equal( "", new FormatEtc( 0xbfff, "x" ).name_ );
        Assert.Equal( "x", new FormatEtc( 0xc000, "x" ).name_ );
    }
}

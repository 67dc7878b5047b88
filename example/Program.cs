/*
 * Command-line client that connects to the remote side and caches its format list. It then renders
 * each listed format in turn and prints one summary line per format. For text and HTML it also
 * prints the decoded content. Arguments are read only by position.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Example
{
    // Usage: Example HOST PORT OUTDIR. Pulls the remote clipboard's formats, renders each one
    // and prints it; text as text, FileContents saved under OUTDIR.
    public class Program
    {
        public static async Task Main( string[] args )
        {
            // Created first because FileContents renders are written into this folder through the
            // data object's file streams.
            Directory.CreateDirectory( args[2] );
            ExampleDataObject o = new ExampleDataObject( args[2], Console.Out );
            await o.DelayRenderDataset( new MessageServer( args[0], int.Parse( args[1] ) ) );

            FormatEtc f;
            o.BeginEnumFormats();
            while( o.EnumNext( out f ) )
            {
                string file = null;
                if( f.name_ == "FileContents" )
                {
                    // For FileContents, data_ carries the target file name as UTF-16 bytes. For
                    // example, index 0 becomes "file0" under OUTDIR.
                    file = string.Format( "file{0}", f.index_ );
                    f.data_ = Encoding.Unicode.GetBytes( file );
                }
                int result = await o.RenderDataViaDataset( f );
                // Named formats show their own name. Standard ids fall back to the table, so 13
                // prints as CF_UNICODETEXT.
                string name = f.name_ != null && f.name_.Length > 0 ? f.name_ : o.FormatName( f.format_ );
                Console.WriteLine( "format {0} name={1} index={2} size={3} result={4}", f.format_, name, f.index_, f.size_, result );
                // A nonzero result means nothing was rendered, so nothing is printed or saved.
                if( result != 0 )
                {
                    continue;
                }
                if( file != null )
                {
                    Console.WriteLine( "saved to {0}", Path.Combine( args[2], file ) );
                }
                else if( f.format_ == 1 || f.name_ == "HTML Format" )
                {
                    // Format 1 and HTML are decoded as UTF-8. Trailing NULs are trimmed so that a
                    // terminator does not print.
                    Console.WriteLine( Encoding.UTF8.GetString( o.RetrieveData( f ) ).TrimEnd( '\0' ) );
                }
                else if( f.format_ == 13 )
                {
                    // Format 13 holds UTF-16 text, so it is decoded as Unicode.
                    Console.WriteLine( Encoding.Unicode.GetString( o.RetrieveData( f ) ).TrimEnd( '\0' ) );
                }
            }
        }
    }
}

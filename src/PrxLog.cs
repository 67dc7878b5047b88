/*
 * Formats log lines onto the single writer given at construction. Both public methods share one
 * line layout.
 */
using System.IO;

namespace Proxy.Mono.Utility.PrxLog
{
    // Writes one line per call: level, api and the formatted text.
    public class InstanceLogger
    {
        private TextWriter writer_;

        public InstanceLogger( TextWriter w )
        {
            writer_ = w;
        }
        public void WriteInfo( ulong api, string format, params object[] args )
        {
            Write( "INFO", api, format, args );
        }
        public void WriteError( ulong api, string format, params object[] args )
        {
            Write( "ERROR", api, format, args );
        }
        private void Write( string level, ulong api, string format, object[] args )
        {
            // The api value is printed in lowercase hex, for example "INFO 1f text". The message
            // goes through string.Format, so its placeholders must match args.
            writer_.WriteLine( "{0} {1:x} {2}", level, api, string.Format( format, args ) );
        }
    }
}

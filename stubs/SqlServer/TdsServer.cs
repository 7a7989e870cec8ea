// Stand-in for SQL Server and the company database, which can't run here: a small TDS server on this
// machine that System.Data.SqlClient logs into. It hands each statement on to a SQLite database file,
// rewriting only the T-SQL forms that FusionDocs sends and SQLite lacks, and creates in the file the
// company database objects that FusionDocs names when they are missing.
// Start: mono SqlServer.exe <database file> [port]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        const string Schema =
            "create table if not exists PartTable ( PARTREF varchar(30), PARTNUM varchar(30) );\r\n" +
            "create table if not exists RunsTable ( RUNREF varchar(30), RUNNO int, RUNSCHED datetime, RUNSTATUS varchar(10) );\r\n" +
            "create table if not exists RndlTable ( RUNDLSRUNREF varchar(30), RUNDLSRUNNO int, RUNDLSDOCREF varchar(30),\r\n" +
            "    RUNDLSDOCREFSHEET varchar(6), RUNDLSDOCREV varchar(10), RUNDLSDOCREFDESC varchar(60) );\r\n" +
            "create table if not exists DdocTable ( DOREF varchar(30), DONUM varchar(30), DOREV varchar(10) );\r\n" +
            "create table if not exists Procedures ( Name varchar(128) primary key, Body text );\r\n" +
            "insert or ignore into Procedures values ( 'AddOrUpdateDocuments', @body )";
        // one row per document revision in DdocTable; a document that it lacks stays 'unknown'
        const string AddOrUpdateDocuments =
            "update _FusionDocs set DocSheet = [Sheet (ID)];\r\n" +
            "update _FusionDocs set DocNum = ( select DONUM from DdocTable where DOREF = DocRef );\r\n" +
            "update _FusionDocs set DocStat = 'rev exists'\r\n" +
            "where exists ( select * from DdocTable where DOREF = DocRef and DOREV = Revision );\r\n" +
            "insert into DdocTable ( DOREF, DONUM, DOREV )\r\n" +
            "select distinct DocRef, DocNum, Revision from _FusionDocs\r\n" +
            "where DocStat = 'unknown' and exists ( select * from DdocTable where DOREF = DocRef );\r\n" +
            "update _FusionDocs set DocStat = 'new rev created'\r\n" +
            "where DocStat = 'unknown' and exists ( select * from DdocTable where DOREF = DocRef )";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime( 1900, 1, 1 );
        readonly string connectionString;
        readonly TcpListener listener;

        public TdsServer( string DatabaseFile, int Port )
        {
            connectionString = "Data Source=" + DatabaseFile;
            listener = new TcpListener( IPAddress.Loopback, Port );
            SqliteFunction.RegisterFunction( typeof( FnCompress ) );
            using( SqliteConnection db = new SqliteConnection( connectionString ) )
            using( SqliteCommand cmd = new SqliteCommand( Schema, db ) )
            {
                db.Open();
                cmd.Parameters.Add( new SqliteParameter( "@body", AddOrUpdateDocuments ) );
                cmd.ExecuteNonQuery();
            }
        }
        static void Main( string[] args )
        {
            int port = args.Length > 1 ? int.Parse( args[ 1 ] ) : 1433;
            new TdsServer( args[ 0 ], port ).Start();
            Console.WriteLine( "SQL Server stand-in listening on " + port );
            Thread.Sleep( Timeout.Infinite );
        }
        public void Start()
        {
            listener.Start();
            new Thread( () =>
            {
                while( true )
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread( () => Serve( client ) ) { IsBackground = true }.Start();
                }
            } ) { IsBackground = true }.Start();
        }
        void Serve( TcpClient client )
        {
            using( client )
            using( SqliteConnection db = new SqliteConnection( connectionString ) )
            {
                Stream net = client.GetStream();
                db.Open();
                byte type;
                byte[] msg;
                while( ( msg = ReadMessage( net, out type ) ) != null )
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter( reply );
                    if( type == 0x12 )   // PRELOGIN: VERSION, and ENCRYPTION not supported
                        w.Write( new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0x07, 0xD0, 0, 0, 2 } );
                    else if( type == 0x10 )   // LOGIN7: collation, packet size, LOGINACK
                    {
                        // Any login is accepted without checking the user or password, where SQL
                        // Server rejects wrong credentials.
                        w.Write( new byte[] { 0xE3, 8, 0, 7, 5 } );
                        w.Write( Collation );
                        w.Write( (byte) 0 );
                        w.Write( new byte[] { 0xE3, 19, 0, 4 } );
                        Text( w, "8000" );
                        Text( w, "8000" );
                        w.Write( new byte[] { 0xAD, 30, 0, 1, 0x74, 0, 0, 4 } );
                        Text( w, "SQL Server" );
                        w.Write( new byte[] { 14, 0, 0x07, 0xD0 } );
                        Done( w, 0, 0 );
                    }
                    else if( type == 0x01 )   // SQL batch, after ALL_HEADERS
                    {
                        int skip = BitConverter.ToInt32( msg, 0 );
                        Execute( db, w, Encoding.Unicode.GetString( msg, skip, msg.Length - skip ), new string[ 0 ], new string[ 0 ] );
                    }
                    else if( type == 0x03 )   // RPC: sp_executesql( statement, declaration, values... )
                    {
                        BinaryReader r = new BinaryReader( new MemoryStream( msg ) );
                        r.ReadBytes( r.ReadInt32() - 4 );
                        ushort name = r.ReadUInt16();
                        r.ReadBytes( ( name == 0xFFFF ? 2 : name * 2 ) + 2 );   // proc id or name, option flags
                        List<string> values = new List<string>();
                        while( r.BaseStream.Position < r.BaseStream.Length )
                        {
                            r.ReadBytes( r.ReadByte() * 2 + 1 );   // parameter name, status
                            values.Add( ReadValue( r ) );
                        }
                        string[] names = Regex.Matches( values[ 1 ], @"@\w+" ).Cast<Match>().Select( m => m.Value ).ToArray();
                        Execute( db, w, values[ 0 ], names, values.Skip( 2 ).ToArray() );
                    }
                    // A message of any other type, such as an attention, gets a reply with no
                    // tokens, where SQL Server answers it.
                    Send( net, reply.ToArray() );
                }
            }
        }
        /// <summary>
        /// Only NTEXT and NVARCHAR values are read, where SQL Server accepts every TDS parameter
        /// type.
        /// </summary>
        static string ReadValue( BinaryReader r )
        {
            byte[] data;
            if( r.ReadByte() == 0x63 )   // NTEXT
            {
                r.ReadBytes( 9 );
                int length = r.ReadInt32();
                data = length < 0 ? null : r.ReadBytes( length );
            }
            else if( r.ReadUInt16() != 0xFFFF )   // NVARCHAR
            {
                r.ReadBytes( 5 );
                ushort length = r.ReadUInt16();
                data = length == 0xFFFF ? null : r.ReadBytes( length );
            }
            else   // NVARCHAR(max), in PLP chunks
            {
                r.ReadBytes( 5 );
                if( r.ReadInt64() == -1 )
                    return null;
                MemoryStream plp = new MemoryStream();
                for( int length; ( length = r.ReadInt32() ) > 0; )
                    plp.Write( r.ReadBytes( length ), 0, length );
                data = plp.ToArray();
            }
            return data == null ? null : Encoding.Unicode.GetString( data );
        }
        static string Rewrite( string sql )
        {
            RegexOptions ci = RegexOptions.IgnoreCase;
            sql = Regex.Replace( sql, @"^\s*if exists \(select \* from INFORMATION_SCHEMA\.TABLES where TABLE_NAME = '(\w+)'\)\s*drop table \1\s*$",
                                 "drop table if exists $1", ci );
            sql = Regex.Replace( sql, @"^\s*insert\s+(?!into\b)", "insert into ", ci );
            sql = Regex.Replace( sql, @"\bdbo\.", "", ci );
            return Regex.Replace( sql, @"\bconvert\(\s*varchar\(\s*10\s*\)\s*,\s*([^,]+?)\s*,\s*101\s*\)", "strftime( '%m/%d/%Y', $1 )", ci );
        }
        static void Execute( SqliteConnection db, BinaryWriter w, string sql, string[] names, string[] values )
        {
            try
            {
                sql = Rewrite( sql );
                // Only exec of a bare procedure name with no arguments is recognised, and its body
                // comes from the Procedures table rather than from stored procedures in the
                // database.
                Match exec = Regex.Match( sql, @"^\s*exec\s+(\w+)\s*$", RegexOptions.IgnoreCase );
                if( exec.Success )
                    using( SqliteCommand proc = new SqliteCommand( "select Body from Procedures where Name = @name", db ) )
                    {
                        proc.Parameters.Add( new SqliteParameter( "@name", exec.Groups[ 1 ].Value ) );
                        sql = (string) proc.ExecuteScalar() ?? throw new Exception( "Could not find stored procedure '" + exec.Groups[ 1 ].Value + "'." );
                    }
                // Dates are converted only for parameters that an insert puts into a datetime
                // column; anywhere else a date travels as text, where SQL Server converts it to
                // the column's or comparison's type.
                HashSet<string> dates = DateParameters( db, sql );
                using( SqliteCommand cmd = new SqliteCommand( sql, db ) )
                {
                    for( int i = 0; i < names.Length; i++ )
                    {
                        object value = values[ i ] ?? (object) DBNull.Value;
                        if( values[ i ] != null && dates.Contains( names[ i ] ) )   // SQL Server reads '' as 1900-01-01
                            value = values[ i ] == "" ? BaseDate : DateTime.Parse( values[ i ], CultureInfo.InvariantCulture );
                        cmd.Parameters.Add( new SqliteParameter( names[ i ], value ) );
                    }
                    // Only the first result set is sent, where SQL Server sends one for each
                    // select in the batch.
                    using( SqliteDataReader rdr = cmd.ExecuteReader() )
                    {
                        if( rdr.FieldCount > 0 )
                            Results( w, rdr );
                        else
                            Done( w, 0x10, Math.Max( rdr.RecordsAffected, 0 ) );
                    }
                }
            }
            catch( Exception ex )
            {
                byte[] text = Encoding.Unicode.GetBytes( ex.Message );
                // Every failure becomes error 50000, state 1, severity 16, carrying SQLite's
                // message, where SQL Server reports its own error number and state for each kind
                // of fault.
                w.Write( (byte) 0xAA );
                w.Write( (ushort) ( 4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4 ) );
                w.Write( 50000 );
                w.Write( (byte) 1 );
                w.Write( (byte) 16 );
                w.Write( (ushort) ex.Message.Length );
                w.Write( text );
                w.Write( (ushort) 0 );   // server name, proc name
                w.Write( 1 );
                Done( w, 0x02, 0 );
            }
        }
        // the parameters that an insert puts into datetime columns, which SQL Server converts from text
        static HashSet<string> DateParameters( SqliteConnection db, string sql )
        {
            HashSet<string> dates = new HashSet<string>();
            Match insert = Regex.Match( sql, @"^\s*insert into (\w+)\s*\((.*)\)\s*values\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline );
            if( !insert.Success )
                return dates;
            string[] columns = Regex.Matches( insert.Groups[ 2 ].Value, @"\[(?:[^\]]|\]\])*\]|\w+" ).Cast<Match>()
                .Select( m => m.Value.StartsWith( "[" ) ? m.Value.Substring( 1, m.Value.Length - 2 ).Replace( "]]", "]" ) : m.Value ).ToArray();
            MatchCollection parameters = Regex.Matches( insert.Groups[ 3 ].Value, @"@\w+" );
            using( SqliteCommand cmd = new SqliteCommand( "pragma table_info( " + insert.Groups[ 1 ].Value + " )", db ) )
            using( SqliteDataReader rdr = cmd.ExecuteReader() )
                while( rdr.Read() )
                {
                    int i = Array.IndexOf( columns, rdr.GetString( 1 ) );
                    if( i >= 0 && i < parameters.Count && rdr.GetString( 2 ).Equals( "datetime", StringComparison.OrdinalIgnoreCase ) )
                        dates.Add( parameters[ i ].Value );
                }
            return dates;
        }
        // COLMETADATA, ROWs and DONE: integers as INTN, dates as DATETIMN, the rest as NVARCHAR
        static void Results( BinaryWriter w, SqliteDataReader rdr )
        {
            List<object[]> rows = new List<object[]>();
            while( rdr.Read() )
            {
                object[] row = new object[ rdr.FieldCount ];
                rdr.GetValues( row );
                rows.Add( row );
            }
            byte[] types = new byte[ rdr.FieldCount ];
            w.Write( (byte) 0x81 );
            w.Write( (ushort) rdr.FieldCount );
            for( int i = 0; i < rdr.FieldCount; i++ )
            {
                // A real value goes out as text, and a column holding only nulls goes out as a
                // nullable bigint, where SQL Server sends each column's declared type.
                types[ i ] = rows.Any( row => row[ i ] is DateTime ) ? (byte) 0x6F
                           : rows.All( row => row[ i ] is DBNull || row[ i ] is long || row[ i ] is int ) ? (byte) 0x26 : (byte) 0xE7;
                w.Write( 0 );   // user type
                w.Write( (ushort) 1 );   // nullable
                w.Write( types[ i ] );
                if( types[ i ] == 0xE7 )
                {
                    w.Write( (ushort) 8000 );
                    w.Write( Collation );
                }
                else
                    w.Write( (byte) 8 );
                Text( w, rdr.GetName( i ) );
            }
            foreach( object[] row in rows )
            {
                w.Write( (byte) 0xD1 );
                for( int i = 0; i < row.Length; i++ )
                {
                    if( row[ i ] is DBNull )
                    {
                        if( types[ i ] == 0xE7 )
                            w.Write( (ushort) 0xFFFF );
                        else
                            w.Write( (byte) 0 );
                    }
                    else if( types[ i ] == 0x26 )
                    {
                        w.Write( (byte) 8 );
                        w.Write( Convert.ToInt64( row[ i ] ) );
                    }
                    else if( types[ i ] == 0x6F )   // days since 1900-01-01, then 1/300 seconds
                    {
                        DateTime d = (DateTime) row[ i ];
                        w.Write( (byte) 8 );
                        w.Write( ( d.Date - BaseDate ).Days );
                        w.Write( (uint) ( d.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond ) );
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes( Convert.ToString( row[ i ], CultureInfo.InvariantCulture ) );
                        w.Write( (ushort) text.Length );
                        w.Write( text );
                    }
                }
            }
            Done( w, 0x10, rows.Count );
        }
        static void Text( BinaryWriter w, string text )
        {
            w.Write( (byte) text.Length );
            w.Write( Encoding.Unicode.GetBytes( text ) );
        }
        static void Done( BinaryWriter w, ushort status, long rows )
        {
            w.Write( (byte) 0xFD );
            w.Write( status );
            w.Write( (ushort) 0 );
            w.Write( rows );
        }
        // a message: packets up to the one whose status has bit 0x01
        static byte[] ReadMessage( Stream net, out byte type )
        {
            MemoryStream msg = new MemoryStream();
            byte[] head = new byte[ 8 ];
            type = 0;
            do
            {
                if( !ReadAll( net, head ) )
                    return null;
                byte[] body = new byte[ ( head[ 2 ] << 8 | head[ 3 ] ) - 8 ];
                if( !ReadAll( net, body ) )
                    return null;
                msg.Write( body, 0, body.Length );
            }
            while( ( head[ 1 ] & 0x01 ) == 0 );
            type = head[ 0 ];
            return msg.ToArray();
        }
        static bool ReadAll( Stream net, byte[] buffer )
        {
            for( int done = 0, n; done < buffer.Length; done += n )
                if( ( n = net.Read( buffer, done, buffer.Length - done ) ) <= 0 )
                    return false;
            return true;
        }
        static void Send( Stream net, byte[] data )
        {
            int pos = 0;
            do
            {
                int length = Math.Min( data.Length - pos, 8000 );
                byte last = (byte) ( pos + length == data.Length ? 1 : 0 );
                // Each reply packet carries SPID 0 and packet number 1, where SQL Server puts the
                // session's SPID in the header.
                net.Write( new byte[] { 0x04, last, (byte) ( ( length + 8 ) >> 8 ), (byte) ( length + 8 ), 0, 0, 1, 0 }, 0, 8 );
                net.Write( data, pos, length );
                pos += length;
            }
            while( pos < data.Length );
        }
    }

    // dbo.fnCompress: the text upper-cased, with all but letters and digits taken out
    [SqliteFunction( Name = "fnCompress", Arguments = 1, FuncType = FunctionType.Scalar )]
    public class FnCompress : SqliteFunction
    {
        public override object Invoke( object[] args )
        {
            return args[ 0 ] is DBNull ? args[ 0 ] : Regex.Replace( args[ 0 ].ToString().ToUpperInvariant(), @"[\W_]", "" );
        }
    }
}

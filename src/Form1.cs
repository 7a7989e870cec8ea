/*
 * Loads a comma-separated file chosen by the user into a freshly recreated SQL Server table named
 * _FusionDocs, then reports the results in an Excel workbook. Import reads the file twice: a first
 * pass infers each column's type and width to build the create and insert statements, and a second
 * pass inserts each row through SplitWithQuotes and ExecuteSql before adding bookkeeping columns
 * and running the AddOrUpdateDocuments procedure. btnImport_Click calls Import, and
 * CreateSpreadsheet runs only when Import reports rows, saving to the outputPath that Import set.
 * Every database call takes its connection string from the FusionConnectionString entry in the
 * configuration file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;

namespace FusionDocs
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Path of the imported file, set by Import once the file is known to be non-empty.
        /// </summary>
        string inputPath;
        /// <summary>
        /// The input path with an .xlsx extension, so docs.csv becomes docs.xlsx; CreateSpreadsheet
        /// saves the workbook here, so Import must have run first.
        /// </summary>
        string outputPath;
        /// <summary>
        /// Column names from the header row; Import later rewrites each one in bracketed form for
        /// use in SQL.
        /// </summary>
        string[] names;
        /// <summary>
        /// Parallel to names: the inferred SQL type of each column, which moves from "undefined" to
        /// "datetime" or "varchar" in the first pass and gets its length before the table is built.
        /// </summary>
        string[] type;
        /// <summary>
        /// Parallel to names: the length of the longest value seen in each column, used as the
        /// varchar length.
        /// </summary>
        int[] size;

        public Form1()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Clears the previous result, lets the user pick a .csv file and shows its path; Import
        /// reads the dialog's FileName, not the text box.
        /// </summary>
        void btnBrowse_Click( Object sender, EventArgs e )
        {
            lblResult.Text = "";
            openFileDialog1.Filter = "Rentero CSV File (.csv)|*.csv";
            if( openFileDialog1.ShowDialog() == DialogResult.OK )
            {
                txtFileName.Text = openFileDialog1.FileName;
            }
            else
                txtFileName.Text = "";
        }
        void btnImport_Click( object sender, EventArgs e )
        {
            // The button stays disabled and the wait cursor stays shown for the whole synchronous
            // run; both are restored at the end whatever the count.
            btnImport.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            string results = "";
            int count = Import();  // import CSV file
            if( count > 0 )
            {
                results = count.ToString() + " documents processed.";
                // The workbook is built before the status summary is read, both from the table as
                // Import left it.
                CreateSpreadsheet();
                using( SqlConnection conn =
                    new SqlConnection( ConfigurationManager.ConnectionStrings[ "FusionConnectionString" ].ToString() ) )
                {
                    // Appends one "  status: n" pair per DocStat value, giving for example "12
                    // documents processed.  new rev created: 3  rev exists: 9".
                    SqlCommand cmd = new SqlCommand( "select DocStat,count(*) as ct from _FusionDocs\r\n" +
                                                     "group by DocStat\r\n" +
                                                     "order by DocStat", conn );
                    conn.Open();
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while( rdr.Read() )
                        results += "  " + rdr[ 0 ] + ": " + rdr[ 1 ].ToString();
                    rdr.Close();
                }
            }
            else
                results = "No rows processed.";
            btnImport.Enabled = true;
            Cursor.Current = Cursors.Default;
            lblResult.Text = results;
        }
        /// <summary>
        /// Returns the number of data rows inserted, or 0 when no file was chosen, the file is
        /// empty, the table cannot be created or the final procedure fails; a failing statement has
        /// already shown its own message box through ExecuteSql.
        /// </summary>
        int Import()
        {
            string table;
            string sql;
            int count = 0;
            if( string.IsNullOrEmpty( openFileDialog1.FileName ) )   // no file chosen
                return 0;
            Stream fileStream = openFileDialog1.OpenFile();
            using( StreamReader inputFile = new StreamReader( fileStream ) )
            {
                if( inputFile.EndOfStream )   // empty file
                {
                    fileStream.Close();
                    MessageBox.Show( "The file is empty" );
                    return 0;
                }
                inputPath = openFileDialog1.FileName;
                outputPath = Path.ChangeExtension( inputPath, ".xlsx" );
                // The header is split on plain commas, so its field count fixes the column count
                // and every later line is cut to exactly that many fields.
                string line = inputFile.ReadLine().Trim();
                names = line.Split( ',' );
                type = new string[ names.Count() ];
                size = new int[ names.Count() ];

                for( int i = 0; i < names.Count(); i++ )
                {
                    type[ i ] = "undefined";
                    size[ i ] = 0;
                }

                // read remaining lines, determine the type and size of each column
                while( !inputFile.EndOfStream )
                {
                    line = inputFile.ReadLine().Trim();
                    string[] parts = SplitWithQuotes( line, type.Count() );
                    DateTime x;
                    for( int col = 0; col < type.Count(); col++ )
                    {
                        if( parts[ col ].Length > 0 )
                        {
                            // A column stays datetime only while each non-empty value parses as a
                            // date; any other value makes it varchar for good. For the values
                            // "3/1/2020", "", "n/a" the type goes undefined, datetime, datetime,
                            // varchar.
                            if( DateTime.TryParse( parts[ col ], out x ) )
                            {
                                if( type[ col ] == "undefined" )
                                    type[ col ] = "datetime";
                                else if( type[ col ] != "datetime" )
                                    type[ col ] = "varchar";
                            }
                            else
                            {
                                type[ col ] = "varchar";
                            }
                        }
                        // Width is the maximum over all values, so "3/1/2020" and "n/a" leave size
                        // 8; it only matters if the column ends up varchar.
                        if( parts[ col ].Length > size[ col ] )
                            size[ col ] = parts[ col ].Length;
                    }
                }
                table = "create table _FusionDocs\r\n(\r\n";
                sql = "insert _FusionDocs\r\n(\r\n";   // to be used for each row in the data file
                for( int i = 0; i < type.Count(); i++ )
                {
                    // A column that was empty on every line becomes varchar(1); a datetime column
                    // gets no length.
                    if( type[ i ] == "undefined" )   // all columns were empty
                    {
                        type[ i ] = "varchar(1)";
                        size[ i ] = 1;
                    }
                    else if( type[ i ] == "varchar" )   // add the size if the type is varchar
                        type[ i ] += "(" + size[ i ].ToString() + ")";
                    // Brackets quote the name and any ] inside is doubled, so Sheet (ID) becomes
                    // [Sheet (ID)] and a]b becomes [a]]b].
                    names[ i ] = "[" + names[ i ].Replace( "]", "]]" ) + "]";
                    table += "    " + names[ i ] + " " + type[ i ];
                    sql += "    " + names[ i ];
                    if( i < type.Count() - 1 )   // add comma if not the last item in the list
                    {
                        table += ",";
                        sql += ",";
                    }
                    table += "\r\n";
                    sql += "\r\n";
                }
                table += ")\r\n";
                sql += ")\r\nvalues\r\n(\r\n";

                // Any earlier _FusionDocs is dropped and this result is ignored, while a failed
                // create below stops the import.
                string check = "if exists (select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = '_FusionDocs') " +
                          "drop Table _FusionDocs";
                ExecuteSql( check );
                if( !ExecuteSql( table ) ) // create the table
                    return 0;

                // The StreamReader still holds text buffered during the first pass, so that buffer
                // is discarded before seeking the underlying stream back to the start; otherwise
                // ReadLine would return leftover data.
                inputFile.DiscardBufferedData();
                inputFile.BaseStream.Seek( 0, SeekOrigin.Begin );  // rewind to the beginning
                line = inputFile.ReadLine();  // skip the first line

                while( !inputFile.EndOfStream )
                {
                    line = inputFile.ReadLine().Trim();
                    // Each row starts from the shared insert prefix and appends @p0, @p1 and so
                    // on, one parameter per column, so values never become part of the SQL text.
                    string cmd = sql;
                    string[] parts = SplitWithQuotes( line, type.Count() );
                    SqlParameter[] values = new SqlParameter[ type.Count() ];
                    for( int i = 0; i < type.Count(); i++ )
                    {
                        cmd += "    ";
                        cmd += "@p" + i.ToString();
                        values[ i ] = new SqlParameter( "@p" + i.ToString(),
                            type[ i ] == "datetime" && parts[ i ].Length == 0 ? (object) DBNull.Value : parts[ i ] );   // an empty date is null
                        if( i < type.Count() - 1 )
                            cmd += ",";
                        cmd += "\r\n";
                    }
                    cmd += ")\r\n";
                    // A failed row shows a message box and is not counted, and the loop goes on
                    // with the next line.
                    if( ExecuteSql( cmd, values ) )
                        count++;
                }

                fileStream.Close();
            }
            // add DocSheet, DocNum, DocRef and DocStat fields and set the DocRef and DocStat values for each row
            ExecuteSql( "alter table _FusionDocs add DocSheet varchar(6)" );
            ExecuteSql( "alter table _FusionDocs add DocNum varchar(30)" );
            ExecuteSql( "alter table _FusionDocs add DocRef varchar(30)" );
            ExecuteSql( "alter table _FusionDocs add DocStat varchar(16)" );
            // DocRef is derived from the Data Item Number column through dbo.fnCompress, so the
            // file's header must contain that exact column name; these alter and update results
            // are not checked.
            ExecuteSql( "update _FusionDocs set DocRef = dbo.fnCompress([Data Item Number])" );
            ExecuteSql( "update _FusionDocs set DocStat = 'unknown'" );
            // Only the procedure's success decides the return value; on failure the inserted rows
            // stay in the table but 0 is returned, so no spreadsheet is made.
            if( ExecuteSql( "exec AddOrUpdateDocuments" ) )
                return count;
            else
                return 0;
        }
        /// <summary>
        /// Returns exactly ColCount strings: missing trailing fields stay empty and fields past
        /// ColCount are ignored. Unquoted fields end at a comma and are trimmed; a double quote
        /// switches to quoted mode, where commas are kept until the next quote. With three columns
        /// the line a,"b, c",d yields a, then "b, c", then d.
        /// </summary>
        string[] SplitWithQuotes( string Line, int ColCount )
        {
            string[] columns = new string[ ColCount ];
            int ptr = 0;
            int count = 0;
            while( count < ColCount )
            {
                string col = "";
                columns[ count ] = "";
                // look for a comma
                bool quotes = false;
                while( ptr < Line.Length )
                {
                    if( quotes )
                    {
                        if( Line[ ptr ] == '"' )
                        {
                            quotes = false;
                            columns[ count ] = col.Trim();
                            col = "";
                            // Skips the closing quote and the character after it, which is taken
                            // to be the field's comma; the break also bypasses the ptr++ below.
                            ptr += 2;
                            break;
                        }
                        col += Line[ ptr ].ToString();
                    }
                    else
                    {
                        if( Line[ ptr ] == ',' )
                        {
                            columns[ count ] = col.Trim();
                            col = "";
                            ptr++;
                            break;
                        }
                        if( Line[ ptr ] == '"' )
                            quotes = true;
                        else
                            col += Line[ ptr ].ToString();
                    }
                    ptr++;
                }
                // Reached when the line ends inside a field: the last field is stored untrimmed,
                // though the caller has already trimmed the whole line.
                if( col.Length > 0 )
                    columns[ count ] = col;
                count++;
            }
            return columns;
        }
        /// <summary>
        /// Opens a new connection for every call, runs the statement with the given parameters and
        /// returns true; any exception is shown with the SQL text and becomes false, leaving
        /// callers to decide whether to go on.
        /// </summary>
        bool ExecuteSql( string Sql, params SqlParameter[] parameters )
        {
            using( SqlConnection conn =
                new SqlConnection( ConfigurationManager.ConnectionStrings[ "FusionConnectionString" ].ToString() ) )
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand( Sql, conn );
                    cmd.Parameters.AddRange( parameters );
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    return true;
                }
                catch( Exception ex )
                {
                    MessageBox.Show( "Error: " + ex.Message + "\r\nSQL: " + Sql );
                    return false;
                }
            }
        }
        /// <summary>
        /// Starts Excel, fills a Docs sheet with all of _FusionDocs and an MOs sheet with open runs
        /// whose documents have a newer imported revision, then saves to outputPath and shows
        /// Excel.
        /// </summary>
        void CreateSpreadsheet()
        {
            int[] colmap;
            using( SqlConnection conn =
                    new SqlConnection( ConfigurationManager.ConnectionStrings[ "FusionConnectionString" ].ToString() ) )
            {
                // Rows with DocStat 'new rev created' come first, 'rev exists' second and every
                // other status last, each group ordered by item, revision and sheet.
                SqlCommand cmd = new SqlCommand( "select * from _FusionDocs\r\n" +
                                                 "order by case DocStat when 'new rev created' then 'A' when 'rev exists' then 'B' else 'C' end,\r\n" +
                                                 "[Data Item Number],Revision,[Sheet (ID)]", conn );
                conn.Open();
                SqlDataReader rdr = cmd.ExecuteReader();
                Microsoft.Office.Interop.Excel.Application excel;
                Microsoft.Office.Interop.Excel.Workbook workbook;
                Microsoft.Office.Interop.Excel.Worksheet sheet;
                object missing = Type.Missing;
                excel = new Microsoft.Office.Interop.Excel.Application();
                workbook = excel.Workbooks.Add( missing );

                /* first worksheet for documents */
                sheet = (Microsoft.Office.Interop.Excel.Worksheet) workbook.Worksheets[ 1 ];
                sheet.Name = "Docs";
                // Slots 0 to 2 of colmap are kept for DocStat, DocNum and Data Item Number, so the
                // other columns fill from slot 3 in query order; this gives a full permutation
                // only when all three names appear once. For fields Data Item Number, Revision,
                // Sheet (ID), DocSheet, DocNum, DocRef, DocStat the map is 6,4,0,1,2,3,5.
                int col = 3;
                colmap = new int[ rdr.FieldCount ];
                for( int i = 0; i < rdr.FieldCount; i++ )
                {
                    string item = rdr.GetName( i );
                    // This header row is overwritten by the next loop in mapped order.
                    sheet.Cells[ 1, ( i + 1 ) ] = rdr.GetName( i );
                    if( item.Equals( "DocStat", StringComparison.OrdinalIgnoreCase ) )
                        colmap[ 0 ] = i;  // make sure Status is first
                    else if( item.Equals( "DocNum", StringComparison.OrdinalIgnoreCase ) )
                        colmap[ 1 ] = i;  // then comes Doc #
                    else if( item.Equals( "Data Item Number", StringComparison.OrdinalIgnoreCase ) )
                        colmap[ 2 ] = i;  // then Data Item Number
                    else
                        colmap[ col++ ] = i;  // otherwise
                }
                // write the columns in the rearranged order according to the map
                for( int i = 0; i < rdr.FieldCount; i++ )
                {
                    int col2 = colmap[ i ];
                    sheet.Cells[ 1, ( i + 1 ) ] = rdr.GetName( col2 );
                }
                int row = 1;
                while( rdr.Read() )
                {
                    row++;
                    for( int i = 0; i < rdr.FieldCount; i++ )
                    {
                        int col2 = colmap[ i ];
                        // Date values are written as short date strings; everything else,
                        // including DBNull which prints as empty, goes in as text.
                        if( rdr[ col2 ].GetType().ToString() == "System.DateTime" )
                        {
                            DateTime d = DateTime.Parse( rdr[ col2 ].ToString() );
                            sheet.Cells[ row, ( i + 1 ) ] = d.ToShortDateString();
                        }
                        else
                            sheet.Cells[ row, ( i + 1 ) ] = rdr[ col2 ].ToString();
                    }
                }
                rdr.Close();
                sheet.Columns.AutoFit();
                // Freezing acts on the active window, so the sheet is activated first and the
                // split set below row 1 to keep the header in view.
                sheet.Activate();
                sheet.Application.ActiveWindow.SplitRow = 1;
                sheet.Application.ActiveWindow.FreezePanes = true;

                // Lists runs whose status does not start with C that use a document sheet whose
                // imported revision compares greater than the run's revision, with the schedule
                // date as mm/dd/yyyy through CONVERT style 101.
                cmd = new SqlCommand( "select distinct pt.PARTNUM as Part, RUNNO as Run, CONVERT( varchar( 10 ), RUNSCHED, 101 ) as Sched, RUNSTATUS as [Status],\r\n" +
                                      "dd.DONUM as [Doc #], dl.RUNDLSDOCREFSHEET as Sheet,\r\n" +
                                      "dl.RUNDLSDOCREV as [Old Rev], fd.Revision as [New Rev], dl.RUNDLSDOCREFDESC as [Description]\r\n" +
                                      "from RunsTable mo\r\n" +
                                      "join RndlTable dl on dl.RUNDLSRUNREF = mo.RUNREF and dl.RUNDLSRUNNO = mo.RUNNO\r\n" +
                                      "join DdocTable dd on dd.DOREF = dl.RUNDLSDOCREF\r\n" +
                                      "join _FusionDocs fd on fd.DocRef = dl.RUNDLSDOCREF and fd.[Sheet (ID)] = dl.RUNDLSDOCREFSHEET and fd.Revision > dl.RUNDLSDOCREV\r\n" +
                                      "join PartTable pt on pt.PARTREF = mo.RUNREF\r\n" +
                                      "where RUNSTATUS not like 'C%'\r\n" +
                                      "order by PARTNUM, RUNNO", conn );
                // The first reader was closed above, which this connection needs before it can
                // open a second one.
                rdr = cmd.ExecuteReader();

                /* second worksheet for MOs */
                workbook.Worksheets.Add( missing, sheet, missing, missing );
                // The new sheet was added after Docs, so it sits at index 2.
                sheet = (Microsoft.Office.Interop.Excel.Worksheet) workbook.Worksheets[ 2 ];
                sheet.Name = "MOs";
                for( int i = 0; i < rdr.FieldCount; i++ )
                {
                    sheet.Cells[ 1, ( i + 1 ) ] = rdr.GetName( i );
                }
                row = 1;
                while( rdr.Read() )
                {
                    row++;
                    for( int i = 0; i < rdr.FieldCount; i++ )
                    {
                        if( rdr[ i ].GetType().ToString() == "System.DateTime" )
                        {
                            DateTime d = DateTime.Parse( rdr[ i ].ToString() );
                            sheet.Cells[ row, ( i + 1 ) ] = d.ToShortDateString();
                        }
                        else
                            sheet.Cells[ row, ( i + 1 ) ] = rdr[ i ].ToString();
                    }
                }
                rdr.Close();
                sheet.Columns.AutoFit();
                sheet.Activate();
                sheet.Application.ActiveWindow.SplitRow = 1;
                sheet.Application.ActiveWindow.FreezePanes = true;

                workbook.SaveAs( outputPath );
                workbook.Sheets[ 1 ].Select();

                // Excel is left open and visible rather than closed, with the Docs sheet selected.
                excel.Visible = true;
            }
        }
        void Form1_Load( object sender, EventArgs e )
        {
            // Clears the designer's placeholder text in the result label.
            lblResult.Text = "";
        }
    }
}

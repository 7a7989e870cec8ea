using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace FusionDocs.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Reaches private instance fields: Form1's file dialog, Mono's message box text and the
        /// file dialog's own controls.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// With the rows that Import seeds, each status comes out once: DOC-100 is a known document
        /// without revision B, DOC-200 revision A exists, XYZ-1 is unknown; the quoted title must
        /// keep its comma.
        /// </summary>
        const string Sample = "Data Item Number,Revision,Sheet (ID),Title,Released,Notes\r\n" +
                              "DOC-100,B,1,\"Bracket, left\",3/15/2023,\r\n" +
                              "DOC-200,A,1,Plate,4/1/2023,\r\n" +
                              "XYZ-1,A,1,Unknown thing,5/2/2023,\r\n";
        static readonly string folder = Path.Combine( Path.GetTempPath(), "FusionDocsTests-" + Guid.NewGuid().ToString( "N" ) );
        static readonly string connectionString = ConfigurationManager.ConnectionStrings[ "FusionConnectionString" ].ToString();

        static Form1Tests()
        {
            // the SQL Server stand-in, on the port that the program's connection string names
            Directory.CreateDirectory( folder );
            string server = new SqlConnectionStringBuilder( connectionString ).DataSource;
            // Start opens the listener before it returns, so the first test can connect at once.
            new SqlServer.TdsServer( Path.Combine( folder, "fusion.db" ), int.Parse( server.Split( ',' )[ 1 ] ) ).Start();
        }

        [Fact]
        public void Start_ShowsTheFormWithAnEmptyResult()
        {
            using( Form1 form = Show() )
            {
                Assert.Equal( "FusionDocs - Import Document Info from Rentero CSV Files", form.Text );
                Assert.Equal( "CSV File:", form.Controls[ "label1" ].Text );
                Assert.Equal( "", form.Controls[ "lblResult" ].Text );
            }
        }

        [Fact]
        public void Browse_PutsTheChosenPathInTheBox_AndCancelEmptiesIt()
        {
            string path = Write( "chosen", Sample );
            using( Form1 form = Show() )
            {
                form.Controls[ "lblResult" ].Text = "old result";
                Click( form, "btnBrowse", path );
                Assert.Equal( path, form.Controls[ "txtFileName" ].Text );
                Assert.Equal( "", form.Controls[ "lblResult" ].Text );
                Assert.Equal( "Rentero CSV File (.csv)|*.csv", Dialog( form ).Filter );

                // Without a file name the timer closes the dialog, which counts as Cancel.
                Click( form, "btnBrowse" );
                Assert.Equal( "", form.Controls[ "txtFileName" ].Text );
            }
        }

        [Fact]
        public void Import_ShowsTheCountPerStatus()
        {
            using( Form1 form = Show() )
            {
                Assert.Empty( Import( form, "counts", Sample ) );
                Assert.Equal( "3 documents processed.  new rev created: 1  rev exists: 1  unknown: 1", form.Controls[ "lblResult" ].Text );
            }
            // The seeded revision A of DOC100 plus the revision B that the import added.
            Assert.Equal( 2L, Sql( "select count(*) from DdocTable where DOREF = 'DOC100'" ) );
        }

        [Fact]
        public void Import_WritesTheWorkbookBesideTheCsv()
        {
            using( Form1 form = Show() )
                Import( form, "workbook", Sample );
            using( XLWorkbook book = new XLWorkbook( Path.Combine( folder, "workbook.xlsx" ) ) )
            {
                IXLWorksheet docs = book.Worksheet( 1 );
                Assert.Equal( "Docs", docs.Name );
                Assert.Equal( new[] { "DocStat", "DocNum", "Data Item Number", "Revision" }, Row( docs, 1 ).Take( 4 ) );
                // DocNum comes from DdocTable's DONUM for the compressed DocRef, so DOC-100 gets
                // D-100.
                Assert.Equal( new[] { "new rev created", "D-100", "DOC-100", "B" }, Row( docs, 2 ).Take( 4 ) );
                Assert.Equal( new[] { "rev exists", "D-200", "DOC-200", "A" }, Row( docs, 3 ).Take( 4 ) );
                // XYZ-1 has no DdocTable row, so its DocNum stays null and reads as an empty cell.
                Assert.Equal( new[] { "unknown", "", "XYZ-1", "A" }, Row( docs, 4 ).Take( 4 ) );
                int released = Array.IndexOf( Row( docs, 1 ), "Released" );
                // Compared with the current culture's short date, so the check holds in whatever
                // culture runs it.
                Assert.Equal( new DateTime( 2023, 3, 15 ).ToShortDateString(), Row( docs, 2 )[ released ] );
                Assert.Equal( 1, docs.SheetView.SplitRow );

                // only the open run on an older revision: not the closed run, nor the one on the new revision
                IXLWorksheet mos = book.Worksheet( 2 );
                Assert.Equal( "MOs", mos.Name );
                Assert.Equal( new[] { "Part", "Run", "Sched", "Status", "Doc #", "Sheet", "Old Rev", "New Rev", "Description" }, Row( mos, 1 ) );
                // Sched is in mm/dd/yyyy form, 05/01/2024 for the seeded 2024-05-01; Old Rev is
                // the run's A and New Rev the CSV's B.
                Assert.Equal( new[] { "PART-1", "1", "05/01/2024", "R", "D-100", "1", "A", "B", "Left bracket" }, Row( mos, 2 ) );
                Assert.Equal( 2, mos.LastRowUsed().RowNumber() );
                Assert.Equal( 1, mos.SheetView.SplitRow );
            }
        }

        [Fact]
        public void Import_InfersColumnTypes_AndKeepsACommaInQuotes()
        {
            using( Form1 form = Show() )
                Import( form, "types", "Data Item Number,Revision,Sheet (ID),When,Mixed,Empty\r\n" +
                                       "\"A, 1\",A,1,1/2/2020,3/4/2021,\r\n" +
                                       "B-22,A,1,,text,\r\n" +
                                       "C-3,A,7  \r\n" );
            // sqlite_master keeps the create statement, so the inferred types can be read back:
            // 'A, 1' gives varchar(4), Mixed holds a date and 'text' so it is varchar(8) for its
            // longest value, the all-blank Empty gets varchar(1), and When, a date and a blank, is
            // datetime.
            string table = (string) Sql( "select sql from sqlite_master where name = '_FusionDocs'" );
            Assert.Contains( "[Data Item Number] varchar(4)", table );
            Assert.Contains( "[When] datetime", table );
            Assert.Contains( "[Mixed] varchar(8)", table );
            Assert.Contains( "[Empty] varchar(1)", table );
            Assert.Equal( "A, 1", Sql( "select [Data Item Number] from _FusionDocs where DocRef = 'A1'" ) );
            // A blank in a datetime column is stored as null.
            Assert.Equal( DBNull.Value, Sql( "select [When] from _FusionDocs where DocRef = 'B22'" ) );
            // a short line's last value stays in its column, without the spaces that the column's size left out
            Assert.Equal( "7", Sql( "select [Sheet (ID)] from _FusionDocs where DocRef = 'C3'" ) );
        }

        [Fact]
        public void Import_ReportsNoFile_AnEmptyFile_AndAFailingStatement()
        {
            using( Form1 form = Show() )
            {
                // With no file chosen, no message box opens and the button is left enabled.
                Assert.Empty( Click( form, "btnImport" ) );
                Assert.Equal( "No rows processed.", form.Controls[ "lblResult" ].Text );
                Assert.True( form.Controls[ "btnImport" ].Enabled );

                // An empty file gives this one message and writes no workbook.
                Assert.Equal( new[] { "The file is empty" }, Import( form, "empty", "" ) );
                Assert.Equal( "No rows processed.", form.Controls[ "lblResult" ].Text );
                Assert.False( File.Exists( Path.Combine( folder, "empty.xlsx" ) ) );

                // Without a Data Item Number column the DocRef update fails; the message holds the
                // error, then the failing statement after SQL:, and no workbook follows.
                List<string> messages = Import( form, "nodocs", "Title\r\nPlate\r\n" );
                Assert.StartsWith( "Error: ", messages[ 0 ] );
                Assert.EndsWith( "\r\nSQL: update _FusionDocs set DocRef = dbo.fnCompress([Data Item Number])", messages[ 0 ] );
                Assert.Equal( "No rows processed.", form.Controls[ "lblResult" ].Text );
                Assert.False( File.Exists( Path.Combine( folder, "nodocs.xlsx" ) ) );

                // a table that can't be created gets no rows
                messages = Import( form, "twice", "Data Item Number,Revision,Revision\r\nDOC-100,A,B\r\nDOC-200,A,A\r\n" );
                // The repeated Revision column makes the create fail, and that is the only
                // message.
                Assert.Contains( "SQL: create table _FusionDocs", Assert.Single( messages ) );
                Assert.Equal( "No rows processed.", form.Controls[ "lblResult" ].Text );
            }
        }

        // Form1 as Program creates it, shown
        static Form1 Show()
        {
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        static OpenFileDialog Dialog( Form1 form )
        {
            // Form1 keeps the dialog in a private field, read by reflection so tests can set its
            // FileName.
            return (OpenFileDialog) typeof( Form1 ).GetField( "openFileDialog1", Private ).GetValue( form );
        }

        static string Write( string name, string csv )
        {
            string path = Path.Combine( folder, name + ".csv" );
            File.WriteAllText( path, csv );
            return path;
        }

        // the test's company rows, then the CSV chosen in the dialog and Import clicked
        static List<string> Import( Form1 form, string name, string csv )
        {
            // Deleting first gives every test the same seed: P1 has an open run on DOC100 revision
            // A, P2 a closed run (C), P3 a run already on revision B, and DdocTable knows DOC100
            // and DOC200 at revision A.
            Sql( "delete from PartTable; delete from RunsTable; delete from RndlTable; delete from DdocTable;\r\n" +
                 "insert into PartTable values ( 'P1', 'PART-1' ), ( 'P2', 'PART-2' ), ( 'P3', 'PART-3' );\r\n" +
                 "insert into RunsTable values ( 'P1', 1, '2024-05-01', 'R' ), ( 'P2', 2, '2024-06-01', 'C' ), ( 'P3', 3, '2024-07-01', 'R' );\r\n" +
                 "insert into RndlTable values ( 'P1', 1, 'DOC100', '1', 'A', 'Left bracket' ), ( 'P2', 2, 'DOC100', '1', 'A', 'Closed' ),\r\n" +
                 "    ( 'P3', 3, 'DOC100', '1', 'B', 'Already new' );\r\n" +
                 "insert into DdocTable values ( 'DOC100', 'D-100', 'A' ), ( 'DOC200', 'D-200', 'A' )" );
            Dialog( form ).FileName = Write( name, csv );
            return Click( form, "btnImport" );
        }

        // clicks the button and answers the dialogs that it opens: a message box is closed and its text
        // kept (Mono's keeps it in msgbox_text); the file dialog gets fileName and Open, or Cancel without one
        static List<string> Click( Form1 form, string button, string fileName = null )
        {
            List<string> messages = new List<string>();
            // A Windows Forms timer, so its ticks run on the UI thread, which keeps pumping
            // messages while PerformClick waits inside a modal dialog.
            using( Timer timer = new Timer { Interval = 200 } )
            {
                timer.Tick += ( sender, e ) =>
                {
                    // The list is copied first because closing a dialog changes OpenForms; Form1
                    // itself is left open.
                    foreach( Form dialog in Application.OpenForms.Cast<Form>().Where( f => !( f is Form1 ) ).ToList() )
                    {
                        FieldInfo text = dialog.GetType().GetField( "msgbox_text", Private );
                        if( text != null )
                            messages.Add( (string) text.GetValue( dialog ) );
                        if( text == null && fileName != null )
                        {
                            ( (ComboBox) typeof( FileDialog ).GetField( "fileNameComboBox", Private ).GetValue( Dialog( form ) ) ).Text = fileName;
                            ( (Button) typeof( FileDialog ).GetField( "openSaveButton", Private ).GetValue( Dialog( form ) ) ).PerformClick();
                        }
                        else
                            dialog.Close();
                    }
                };
                // PerformClick below returns only after the handler and its dialogs finish;
                // disposing the timer then stops the ticks.
                timer.Start();
                ( (Button) form.Controls[ button ] ).PerformClick();
            }
            return messages;
        }

        static string[] Row( IXLWorksheet sheet, int row )
        {
            // Runs from column 1 to the sheet's last used column, so blank cells give empty
            // strings and all rows of a sheet have the same length.
            return sheet.Row( row ).Cells( 1, sheet.LastColumnUsed().ColumnNumber() ).Select( c => c.GetString() ).ToArray();
        }

        static object Sql( string sql )
        {
            using( SqlConnection conn = new SqlConnection( connectionString ) )
            {
                conn.Open();
                // ExecuteScalar gives the first column of the first row, or null when the batch
                // returns no rows.
                return new SqlCommand( sql, conn ).ExecuteScalar();
            }
        }
    }
}

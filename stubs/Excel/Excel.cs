// Stand-in for Microsoft Excel's interop assembly: Excel is a host program that can't run here.
// It holds only the members that FusionDocs calls and hands the workbook on to ClosedXML,
// so that SaveAs writes a real .xlsx. Visible can't show Excel here: the value is kept and no more.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        internal Worksheet activeSheet;

        public Application()
        {
            Workbooks = new Workbooks( this );
            ActiveWindow = new Window( this );
        }
        public Workbooks Workbooks { get; }
        public Window ActiveWindow { get; }
        public bool Visible { get; set; }
    }

    public class Workbooks
    {
        readonly Application excel;

        internal Workbooks( Application excel )
        {
            this.excel = excel;
        }
        /// <summary>
        /// Template is ignored here; Excel can base the new workbook on a template file or sheet
        /// type given in it.
        /// </summary>
        public Workbook Add( object Template )
        {
            return new Workbook( excel );
        }
    }

    public class Workbook
    {
        readonly XLWorkbook book = new XLWorkbook();

        internal Workbook( Application excel )
        {
            book.Worksheets.Add( "Sheet1" );   // a new workbook starts with one sheet, as Excel's does
            Worksheets = new Sheets( excel, book );
        }
        public Sheets Worksheets { get; }
        public Sheets Sheets
        {
            get { return Worksheets; }
        }
        public void SaveAs( object Filename )
        {
            book.SaveAs( (string) Filename );
        }
    }

    public class Sheets
    {
        readonly Application excel;
        readonly XLWorkbook book;

        internal Sheets( Application excel, XLWorkbook book )
        {
            this.excel = excel;
            this.book = book;
        }
        public Worksheet this[ object Index ]
        {
            get { return new Worksheet( excel, book.Worksheet( (int) Index ) ); }
        }
        /// <summary>
        /// Before, Count and Type are ignored and After must be a Worksheet, while Excel inserts
        /// before the active sheet when neither Before nor After is given.
        /// </summary>
        public object Add( object Before, object After, object Count, object Type )
        {
            int position = ( (Worksheet) After ).sheet.Position + 1;   // FusionDocs adds after a sheet
            return new Worksheet( excel, book.Worksheets.Add( "Sheet" + ( book.Worksheets.Count + 1 ), position ) );
        }
    }

    public class Worksheet
    {
        internal readonly IXLWorksheet sheet;

        internal Worksheet( Application excel, IXLWorksheet sheet )
        {
            Application = excel;
            this.sheet = sheet;
            Cells = Columns = new Range( sheet );
        }
        public Application Application { get; }
        public Range Cells { get; }
        public Range Columns { get; }
        public string Name
        {
            get { return sheet.Name; }
            set { sheet.Name = value; }
        }
        public void Activate()
        {
            Application.activeSheet = this;
            sheet.SetTabActive();
        }
        public void Select()
        {
            Activate();
        }
    }

    public class Range
    {
        readonly IXLWorksheet sheet;

        internal Range( IXLWorksheet sheet )
        {
            this.sheet = sheet;
        }
        public object this[ object Row, object Column ]
        {
            // Every value is stored as text, where Excel keeps numbers and dates as their own
            // types.
            set { sheet.Cell( (int) Row, (int) Column ).Value = Convert.ToString( value ); }
        }
        public void AutoFit()
        {
            sheet.ColumnsUsed().AdjustToContents();
        }
    }

    public class Window
    {
        readonly Application excel;

        internal Window( Application excel )
        {
            this.excel = excel;
        }
        public int SplitRow { get; set; }
        public bool FreezePanes
        {
            set
            {
                if( value )
                    excel.activeSheet.sheet.SheetView.FreezeRows( SplitRow );
            }
        }
    }
}

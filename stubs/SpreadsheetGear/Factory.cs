// Stand-in for SpreadsheetGear (commercial spreadsheet engine): the workbook, worksheet and range
// members the query engine's spreadsheet writer calls, handed on to ClosedXML.
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    public enum FileFormat { Excel8, OpenXMLWorkbook, OpenXMLWorkbookMacroEnabled }
    public enum HAlign { General, Left, Center, Right }
    public enum VAlign { Top, Center, Bottom }
    public enum LineStyle { None, Continuous, Dash, DashDot, SlantDashDot }
    public enum Pattern { None, Solid }
    public enum LookAt { Whole, Part }
    public enum SearchOrder { ByRows, ByColumns }

    public static class Factory
    {
        public static IWorkbookSet GetWorkbookSet() { return new WorkbookSet(); }
    }

    public interface IWorkbookSet { IWorkbooks Workbooks { get; } }
    public interface IWorkbooks
    {
        IWorkbook Add();
        IWorkbook OpenFromMemory(byte[] data);
    }

    public interface IWorkbook
    {
        string FullName { get; set; }
        IWorksheets Worksheets { get; }
        byte[] SaveToMemory(FileFormat format);
    }

    public interface IWorksheets
    {
        IWorksheet Add();
        IWorksheet this[string name] { get; }
        IWorksheet this[int index] { get; }
        int Count { get; }
    }

    public interface IWorksheet
    {
        string Name { get; set; }
        IRange Cells { get; }
    }

    public interface IRange
    {
        IRange this[string address] { get; }
        IRange Range { get; }
        IRange Cells { get; }
        IRange Columns { get; }
        object Value { get; set; }
        string Formula { get; set; }
        string Text { get; }
        string Address { get; }
        string NumberFormat { get; set; }
        double ColumnWidth { get; set; }
        double RowHeight { get; set; }
        bool WrapText { get; set; }
        int RowCount { get; }
        bool MergeCells { get; }
        IInterior Interior { get; }
        IFont Font { get; }
        IBorders Borders { get; }
        IStyle Style { get; }
        HAlign HorizontalAlignment { get; set; }
        VAlign VerticalAlignment { get; set; }
        void AutoFit();
        void Clear();
        void ClearContents();
        bool Replace(string what, string replacement, LookAt lookAt, SearchOrder order, bool matchCase);
    }

    public interface IStyle
    {
        HAlign HorizontalAlignment { get; set; }
        VAlign VerticalAlignment { get; set; }
    }

    public interface IInterior
    {
        Drawing.Color Color { get; set; }
        int ColorIndex { get; set; }
        Pattern Pattern { get; set; }
    }

    public interface IFont
    {
        string Name { get; set; }
        bool Bold { get; set; }
        double Size { get; set; }
        Drawing.Color Color { get; set; }
        int ColorIndex { get; set; }
    }

    public interface IBorders { LineStyle LineStyle { get; set; } }

    internal class WorkbookSet : IWorkbookSet, IWorkbooks
    {
        public IWorkbooks Workbooks { get { return this; } }
        public IWorkbook Add() { return new Workbook(new XLWorkbook()); }
        public IWorkbook OpenFromMemory(byte[] data) { return new Workbook(new XLWorkbook(new MemoryStream(data))); }
    }

    internal class Workbook : IWorkbook, IWorksheets
    {
        private readonly XLWorkbook _book;
        public Workbook(XLWorkbook book) { _book = book; FullName = string.Empty; }
        public string FullName { get; set; }
        public IWorksheets Worksheets { get { return this; } }
        public int Count { get { return _book.Worksheets.Count; } }

        public IWorksheet Add() { return new Worksheet(_book.Worksheets.Add("Sheet" + (_book.Worksheets.Count + 1))); }

        public IWorksheet this[string name]
        {
            get
            {
                IXLWorksheet sheet;
                return _book.Worksheets.TryGetWorksheet(name, out sheet) ? new Worksheet(sheet) : null;
            }
        }

        public IWorksheet this[int index] { get { return new Worksheet(_book.Worksheet(index + 1)); } }

        /// <summary>Saves as .xlsx (or .xlsm); ClosedXML writes no .xls, so Excel8 is saved as .xlsx too.</summary>
        public byte[] SaveToMemory(FileFormat format)
        {
            if (_book.Worksheets.Count == 0) _book.Worksheets.Add("Sheet1");
            // Not disposed: ClosedXML keeps the stream it last saved to and reads it on the next save.
            MemoryStream stream = new MemoryStream();
            _book.SaveAs(stream);
            return stream.ToArray();
        }
    }

    internal class Worksheet : IWorksheet
    {
        private readonly IXLWorksheet _sheet;
        public Worksheet(IXLWorksheet sheet) { _sheet = sheet; }
        public string Name { get { return _sheet.Name; } set { _sheet.Name = value; } }
        public IRange Cells { get { return new CellRange(_sheet, _sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber)); } }
    }

    internal class CellRange : IRange, IStyle, IInterior, IFont, IBorders
    {
        private readonly IXLWorksheet _sheet;
        private readonly IXLRange _range;

        public CellRange(IXLWorksheet sheet, IXLRange range) { _sheet = sheet; _range = range; }

        public IRange this[string address] { get { return new CellRange(_sheet, _sheet.Range(address)); } }
        public IRange Range { get { return this; } }
        public IRange Cells { get { return this; } }
        public IRange Columns { get { return this; } }
        public string Address { get { return _range.RangeAddress.ToStringRelative(); } }
        public string Text { get { return _range.FirstCell().GetFormattedString(); } }
        public bool MergeCells { get { return _range.FirstCell().IsMerged(); } }
        public IInterior Interior { get { return this; } }
        public IFont Font { get { return this; } }
        public IBorders Borders { get { return this; } }
        public IStyle Style { get { return this; } }

        /// <summary>One value for a single cell, object[,] for more cells; setting object[,] fills from the first cell.</summary>
        public object Value
        {
            get
            {
                int rows = _range.RowCount(), columns = _range.ColumnCount();
                if (rows == 1 && columns == 1) return CellValue(_range.FirstCell());
                object[,] values = new object[rows, columns];
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++) values[r, c] = CellValue(_range.Cell(r + 1, c + 1));
                return values;
            }
            set
            {
                object[,] values = value as object[,];
                if (values == null)
                {
                    foreach (IXLCell cell in _range.Cells()) cell.Value = value;
                    return;
                }
                for (int r = 0; r < values.GetLength(0); r++)
                    for (int c = 0; c < values.GetLength(1); c++) _range.Cell(r + 1, c + 1).Value = values[r, c];
            }
        }

        private static object CellValue(IXLCell cell)
        {
            return cell.IsEmpty() ? null : cell.Value;
        }

        public string Formula
        {
            get { return _range.FirstCell().FormulaA1; }
            set { _range.FormulaA1 = (value ?? string.Empty).TrimStart('='); }
        }

        public int RowCount { get { return _range.RowCount(); } }

        public bool WrapText
        {
            get { return _range.Style.Alignment.WrapText; }
            set { _range.Style.Alignment.WrapText = value; }
        }

        public double RowHeight
        {
            get { return _range.FirstRow().WorksheetRow().Height; }
            set { foreach (IXLRangeRow row in _range.Rows()) row.WorksheetRow().Height = value; }
        }

        public string NumberFormat
        {
            get { return _range.Style.NumberFormat.Format; }
            set { _range.Style.NumberFormat.Format = value; }
        }

        public double ColumnWidth
        {
            get { return _range.FirstColumn().WorksheetColumn().Width; }
            set { foreach (IXLRangeColumn column in _range.Columns()) column.WorksheetColumn().Width = value; }
        }

        public HAlign HorizontalAlignment
        {
            get { return (HAlign)Enum.Parse(typeof(HAlign), _range.Style.Alignment.Horizontal.ToString()); }
            set { _range.Style.Alignment.Horizontal = (XLAlignmentHorizontalValues)Enum.Parse(typeof(XLAlignmentHorizontalValues), value.ToString()); }
        }

        public VAlign VerticalAlignment
        {
            get { return (VAlign)Enum.Parse(typeof(VAlign), _range.Style.Alignment.Vertical.ToString()); }
            set { _range.Style.Alignment.Vertical = (XLAlignmentVerticalValues)Enum.Parse(typeof(XLAlignmentVerticalValues), value.ToString()); }
        }

        Drawing.Color IInterior.Color
        {
            get { return Drawing.Color.FromArgb(_range.Style.Fill.BackgroundColor.Color.ToArgb()); }
            set { _range.Style.Fill.BackgroundColor = XLColor.FromArgb(value.ToArgb()); }
        }

        // Excel's ColorIndex n is entry n + 7 of the workbook's indexed palette (ColorIndex 3 is red).
        int IInterior.ColorIndex
        {
            get { return _range.Style.Fill.BackgroundColor.Indexed - 7; }
            set { _range.Style.Fill.BackgroundColor = XLColor.FromIndex(value + 7); }
        }

        public Pattern Pattern
        {
            get { return _range.Style.Fill.PatternType == XLFillPatternValues.Solid ? Pattern.Solid : Pattern.None; }
            set { _range.Style.Fill.PatternType = value == Pattern.Solid ? XLFillPatternValues.Solid : XLFillPatternValues.None; }
        }

        public string Name { get { return _range.Style.Font.FontName; } set { _range.Style.Font.FontName = value; } }
        public bool Bold { get { return _range.Style.Font.Bold; } set { _range.Style.Font.Bold = value; } }
        public double Size { get { return _range.Style.Font.FontSize; } set { _range.Style.Font.FontSize = value; } }

        Drawing.Color IFont.Color
        {
            get { return Drawing.Color.FromArgb(_range.Style.Font.FontColor.Color.ToArgb()); }
            set { _range.Style.Font.FontColor = XLColor.FromArgb(value.ToArgb()); }
        }

        public int ColorIndex
        {
            get { return _range.Style.Font.FontColor.Indexed; }
            set { _range.Style.Font.FontColor = XLColor.FromIndex(value); }
        }

        public LineStyle LineStyle
        {
            // Reads only the top border and reports any style as Continuous; SpreadsheetGear
            // returns the style actually set.
            get { return _range.Style.Border.TopBorder == XLBorderStyleValues.None ? LineStyle.None : LineStyle.Continuous; }
            set { _range.Style.Border.OutsideBorder = (XLBorderStyleValues)Enum.Parse(typeof(XLBorderStyleValues), value == LineStyle.Continuous ? "Thin" : value.ToString()); }
        }

        public void AutoFit() { _range.Columns().ToList().ForEach(c => c.WorksheetColumn().AdjustToContents()); }
        public void Clear() { _range.Clear(); }
        public void ClearContents() { _range.Clear(XLClearOptions.Contents); }

        public bool Replace(string what, string replacement, LookAt lookAt, SearchOrder order, bool matchCase)
        {
            bool replaced = false;
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (IXLCell cell in _range.CellsUsed())
            {
                string text = cell.GetString();
                bool match = lookAt == LookAt.Whole ? string.Equals(text, what, comparison) : text.IndexOf(what, comparison) >= 0;
                if (!match) continue;
                cell.Value = lookAt == LookAt.Whole ? replacement : System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(what), replacement.Replace("$", "$$"), matchCase ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                replaced = true;
            }
            return replaced;
        }
    }
}

namespace SpreadsheetGear.Drawing
{
    public struct Color
    {
        private readonly int _argb;
        private Color(int argb) { _argb = argb; }
        public static Color FromArgb(int argb) { return new Color(argb); }
        public static Color FromArgb(int red, int green, int blue) { return new Color(unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue); }
        public int ToArgb() { return _argb; }
    }
}
